// Stand-in for the PST engine: the file header, and an open file whose folders and items libpff reads.
using System.Text;
using PstKit.Core.Preview;

namespace PstKit.Core.Ndb;

public enum PstFileKind { Pst, Ost }

public enum PstFormat { Ansi, Unicode, Unicode4k }

public sealed record NdbHeader(PstFileKind Kind, PstFormat Format);

public sealed class PstFormatException(string message) : Exception(message);

/// <summary>Reads the file header: "!BDN", the client magic at 8 and the version at 10.</summary>
public sealed class NdbReader : IDisposable
{
    public NdbReader(string path)
    {
        var h = new byte[12];
        using (var stream = File.OpenRead(path))
            if (stream.ReadAtLeast(h, h.Length, throwOnEndOfStream: false) < h.Length)
                throw new PstFormatException("The file is too short to be a PST or OST file.");
        if (Encoding.ASCII.GetString(h, 0, 4) != "!BDN") throw new PstFormatException("The file has no PST header.");
        PstFileKind kind = Encoding.ASCII.GetString(h, 8, 2) switch
        {
            "SM" => PstFileKind.Pst,
            "SO" => PstFileKind.Ost,
            _ => throw new PstFormatException("The file is neither a PST nor an OST file."),
        };
        PstFormat format = BitConverter.ToUInt16(h, 10) switch
        {
            14 or 15 => PstFormat.Ansi,
            23 => PstFormat.Unicode,
            36 => PstFormat.Unicode4k,
            var v => throw new PstFormatException($"Unknown file version {v}."),
        };
        Header = new NdbHeader(kind, format);
    }

    public NdbHeader Header { get; }

    /// <summary>The problems found in the opened file.</summary>
    public List<string> Issues { get; } = new();

    public void Dispose() { }
}

/// <summary>
/// An open PST or OST file. A libpff handle is not safe from two threads at once, so every call
/// into it holds Sync.
/// </summary>
public sealed class PstFile : IDisposable
{
    internal readonly object Sync = new();
    internal nint Handle;
    /// <summary>Items that belong to no folder, found when the file opens.</summary>
    internal readonly List<nint> Orphans = new();
    private readonly List<nint> _recovered = new();
    private PreviewFolder? _root;

    private PstFile(string path) { Path = path; Ndb = new NdbReader(path); }

    public string Path { get; }
    public NdbReader Ndb { get; }

    public static PstFile Open(string path)
    {
        var file = new PstFile(path);
        if (Pff.libpff_file_initialize(ref file.Handle, 0) != 1 || Pff.libpff_file_open(file.Handle, path, 1, 0) != 1)
        {
            file.Dispose();
            throw new IOException("Its folders and items cannot be read.");
        }
        if (Pff.libpff_file_is_corrupted(file.Handle, 0) == 1) file.Ndb.Issues.Add("The file is marked as damaged.");
        int orphans = Pff.Count(file.Handle, Pff.libpff_file_get_number_of_orphan_items);
        for (int i = 0; i < orphans; i++)
        {
            nint item = 0;
            if (Pff.libpff_file_get_orphan_item(file.Handle, i, ref item, 0) != 1) continue;
            file.Orphans.Add(item);
            file.Ndb.Issues.Add($"Item {Pff.Id(item)} is not in any folder.");
        }
        return file;
    }

    /// <summary>The folder tree, read on first use; the root is named after the file.</summary>
    public PreviewFolder Root
    {
        get
        {
            lock (Sync)
            {
                if (_root != null) return _root;
                nint root = 0;
                if (Pff.libpff_file_get_root_folder(Handle, ref root, 0) != 1)
                    throw new InvalidDataException("The folder tree cannot be read.");
                return _root = ReadFolder(root, System.IO.Path.GetFileName(Path));
            }
        }
    }

    private static PreviewFolder ReadFolder(nint handle, string? name = null)
    {
        var folder = new PreviewFolder
        {
            Handle = handle,
            Nid = Pff.Id(handle),
            Name = name ?? Pff.FolderName(handle),
            ContainerClass = Pff.Entry(handle, 0x3613),
            ItemCount = Pff.Count(handle, Pff.libpff_folder_get_number_of_sub_messages),
            HiddenCount = Pff.Count(handle, Pff.libpff_folder_get_number_of_sub_associated_contents),
        };
        int count = Pff.Count(handle, Pff.libpff_folder_get_number_of_sub_folders);
        for (int i = 0; i < count; i++)
        {
            nint sub = 0;
            if (Pff.libpff_folder_get_sub_folder(handle, i, ref sub, 0) == 1) folder.Children.Add(ReadFolder(sub));
        }
        return folder;
    }

    /// <summary>Runs libpff's recovery of deleted items; deep adds "ignore allocation data" and "scan for fragments".</summary>
    internal List<nint> Recover(bool deep)
    {
        lock (Sync)
        {
            int found = Pff.libpff_file_recover_items(Handle, (byte)(deep ? 1 | 2 : 0), 0) == 1
                ? Pff.Count(Handle, Pff.libpff_file_get_number_of_recovered_items) : 0;
            for (int i = 0; i < found; i++)
            {
                nint item = 0;
                if (Pff.libpff_file_get_recovered_item(Handle, i, ref item, 0) == 1) _recovered.Add(item);
            }
            return _recovered;
        }
    }

    public void Dispose()
    {
        lock (Sync)
        {
            foreach (PreviewFolder f in _root?.All() ?? []) Pff.Free(ref f.Handle);
            foreach (nint loose in Orphans.Concat(_recovered)) { nint item = loose; Pff.Free(ref item); }
            Orphans.Clear();
            _recovered.Clear();
            if (Handle == 0) return;
            Pff.libpff_file_close(Handle, 0);
            Pff.libpff_file_free(ref Handle, 0);
        }
    }
}
