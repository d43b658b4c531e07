// Stand-in for the PST engine: the save. No served package writes PST files, so the output is a
// plain UTF-8 listing at the output path: each saved folder's path, then each saved item's date,
// sender, subject and attachment names.
using System.Diagnostics;
using System.Text;
using PstKit.Core.Ndb;
using PstKit.Core.Preview;

namespace PstKit.Core.Conversion;

public sealed class ConversionOptions
{
    /// <summary>Items kept of each folder; null keeps all.</summary>
    public int? MaxItemsPerFolder { get; init; }
    public bool IncludeAssociatedItems { get; init; }
}

public sealed class ConversionProgress
{
    public string Stage { get; init; } = "";
    public int ItemsDone { get; init; }
    public int ItemsTotal { get; init; }
    public string? Folder { get; init; }
    public long BytesWritten { get; init; }
}

public sealed class ConversionResult
{
    public string OutputPath { get; internal init; } = "";
    public int Items { get; internal set; }
    public int Folders { get; internal set; }
    public int Attachments { get; internal set; }
    public int OrphanItems { get; internal set; }
    public int DeletedItemsRecovered { get; internal set; }
    public int FailedItems { get; internal set; }
    public int DamagedAttachments { get; internal set; }
    public int SkippedByLimit { get; internal set; }
    public TimeSpan Elapsed { get; internal set; }
    public List<string> Warnings { get; } = new();
}

public static class PstConverter
{
    public static ConversionResult Convert(PstFile file, string output, ConversionOptions options,
        IProgress<ConversionProgress> progress, CancellationToken ct)
        => Write(file, output, options.MaxItemsPerFolder, options.IncludeAssociatedItems, progress, ct);

    /// <summary>
    /// Writes every folder below the root, with at most max items each. A cancel or failure deletes
    /// the partial output.
    /// </summary>
    internal static ConversionResult Write(PstFile file, string output, int? max, bool hidden,
        IProgress<ConversionProgress> progress, CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        var result = new ConversionResult { OutputPath = output };
        int limit = max ?? int.MaxValue;
        int Count(PreviewFolder f) => f.ItemCount + (hidden ? f.HiddenCount : 0);
        lock (file.Sync)
        {
            var folders = new List<(PreviewFolder Folder, string Path)>();
            void Walk(PreviewFolder f, string path)
            {
                folders.Add((f, path));
                foreach (PreviewFolder c in f.Children) Walk(c, path + "/" + c.Name);
            }
            foreach (PreviewFolder c in file.Root.Children) Walk(c, c.Name);
            int total = folders.Sum(f => Math.Min(Count(f.Folder), limit)), done = 0;

            var stream = new FileStream(output, FileMode.CreateNew);
            var writer = new StreamWriter(stream, new UTF8Encoding(false));
            try
            {
                foreach ((PreviewFolder f, string path) in folders)
                {
                    writer.WriteLine(path);
                    result.Folders++;
                    int keep = Math.Min(Count(f), limit);
                    result.SkippedByLimit += Count(f) - keep;
                    void Item(nint m)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (m == 0)
                        {
                            result.FailedItems++;
                            result.Warnings.Add($"An item in {path} could not be read.");
                        }
                        else
                        {
                            PreviewDetail d = PreviewSession.Detail(m, out int damaged, body: false);
                            writer.WriteLine($"  {d.Date:yyyy-MM-dd HH:mm}  {d.From}  {d.Subject}"
                                             + string.Concat(d.Attachments.Select(a => $"  [{a.FileName}]")));
                            result.Items++;
                            result.Attachments += d.Attachments.Count;
                            if (f.Nid == PreviewFolder.LostAndFoundNid) result.OrphanItems++;
                            if (f.Nid == PreviewFolder.RecoveredNid) result.DeletedItemsRecovered++;
                            result.DamagedAttachments += damaged;
                            if (damaged > 0) result.Warnings.Add($"{damaged} attachment(s) of \"{d.Subject}\" in {path} could not be read.");
                        }
                        writer.Flush();
                        progress.Report(new ConversionProgress
                        {
                            Stage = f.Loose == null ? "Copying" : "Recovering",
                            ItemsDone = ++done,
                            ItemsTotal = total,
                            Folder = path,
                            BytesWritten = stream.Length,
                        });
                    }
                    f.Each(false, keep, Item);
                    f.Each(true, keep - Math.Min(f.ItemCount, keep), Item);
                }
            }
            catch
            {
                writer.Dispose();
                File.Delete(output);
                throw;
            }
            writer.Dispose();
        }
        result.Elapsed = clock.Elapsed;
        return result;
    }
}
