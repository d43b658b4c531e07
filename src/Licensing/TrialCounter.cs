namespace PstKit.Core.Licensing;

/// <summary>
/// The free demo's saves on this PC, counted in a file. Every read goes to the file, so a second copy
/// of the program sees what the first spent; a file that cannot be read counts as used up.
/// </summary>
public sealed class TrialCounter
{
    private readonly string _file;
    private int _used;

    private TrialCounter(string file)
    {
        _file = file;
        Refresh();
    }

    public static TrialCounter ForThisPc(string productCode, string directory)
        => new(Path.Combine(directory, productCode + ".saves"));

    public int FreeSaves => 3;
    public int Remaining => Math.Max(0, FreeSaves - _used);
    public bool IsUsedUp => Remaining == 0;

    public void Refresh()
    {
        try { _used = int.TryParse(File.ReadAllText(_file), out int n) && n >= 0 ? n : FreeSaves; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _used = ex is FileNotFoundException or DirectoryNotFoundException ? 0 : FreeSaves;
        }
    }

    /// <summary>Counts one completed save.</summary>
    public void RecordSave()
    {
        Refresh();
        _used++;
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, _used.ToString());
    }
}
