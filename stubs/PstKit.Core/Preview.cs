// Stand-in for the PST engine: the folder tree, item list and item detail that the preview shows,
// read through libpff.
using PstKit.Core.Conversion;
using PstKit.Core.Ndb;
using PstKit.Core.Recovery;

namespace PstKit.Core.Preview;

public sealed class PreviewFolder
{
    /// <summary>Ids of the folders that a repair adds; libpff's own identifiers stay far below them.</summary>
    internal const uint LostAndFoundNid = uint.MaxValue, RecoveredNid = uint.MaxValue - 1;

    public uint Nid { get; init; }
    public string Name { get; init; } = "";
    public int ItemCount { get; init; }
    public string? ContainerClass { get; init; }
    public List<PreviewFolder> Children { get; } = new();
    public int TotalItemCount => ItemCount + Children.Sum(c => c.TotalItemCount);

    /// <summary>The libpff folder; zero for a folder that a repair adds.</summary>
    internal nint Handle;
    /// <summary>Hidden (associated) items.</summary>
    internal int HiddenCount { get; init; }
    /// <summary>The items of a folder that a repair adds; they belong to the file and stay open.</summary>
    internal List<nint>? Loose { get; init; }

    internal static PreviewFolder Added(uint nid, string name, List<nint> items)
        => new() { Nid = nid, Name = name, ItemCount = items.Count, Loose = items };

    internal IEnumerable<PreviewFolder> All() => Children.SelectMany(c => c.All()).Prepend(this);

    /// <summary>
    /// Hands each of the first max items (hidden ones with associated) to use, or zero for an item
    /// that cannot be read. The caller holds the file's lock.
    /// </summary>
    internal void Each(bool associated, int max, Action<nint> use)
    {
        if (Loose != null)
        {
            foreach (nint loose in Loose.Take(associated ? 0 : max)) use(loose);
            return;
        }
        int count = Math.Min(max, associated ? HiddenCount : ItemCount);
        for (int i = 0; i < count; i++)
        {
            nint item = 0;
            int ok = associated ? Pff.libpff_folder_get_sub_associated_content(Handle, i, ref item, 0)
                                : Pff.libpff_folder_get_sub_message(Handle, i, ref item, 0);
            try { use(ok == 1 ? item : 0); }
            finally { Pff.Free(ref item); }
        }
    }
}

public sealed class PreviewItem
{
    public uint Nid { get; init; }
    public string Subject { get; init; } = "";
    public string From { get; init; } = "";
    public DateTime? Date { get; init; }
    public long Size { get; init; }
    public bool HasAttachments { get; init; }
    public bool IsRead { get; init; }
    public string MessageClass { get; init; } = "";
}

public sealed class PreviewAttachment
{
    public string FileName { get; init; } = "";
    public long Size { get; init; }
}

public sealed class PreviewDetail
{
    public string Subject { get; init; } = "";
    public string From { get; init; } = "";
    public string To { get; init; } = "";
    public string Cc { get; init; } = "";
    public DateTime? Date { get; init; }
    public string? Body { get; init; }
    public List<PreviewAttachment> Attachments { get; init; } = new();
}

/// <summary>An opened file for the preview, and for the save that follows it.</summary>
public sealed class PreviewSession : IDisposable
{
    private PreviewSession(PstFile file) { File = file; }

    public PstFile File { get; }
    public PreviewFolder RootFolder => File.Root;
    public HealthReport? Health { get; private init; }
    public RepairSource? RepairSource { get; private init; }

    public static PreviewSession OpenForConversion(string path) => new(PstFile.Open(path));

    /// <summary>
    /// Opens the file for a repair: items without a folder go to "Lost and Found", and deleted
    /// items that libpff recovers, when asked for, to "Recovered Deleted Items".
    /// </summary>
    public static PreviewSession OpenForRepair(string path, RepairOptions options,
        IProgress<ConversionProgress> progress, CancellationToken ct)
    {
        progress.Report(new ConversionProgress { Stage = "Scanning file" });
        PstFile file = PstFile.Open(path);
        try
        {
            ct.ThrowIfCancellationRequested();
            bool deep = options.Mode == RepairMode.DeepScan;
            PreviewFolder root = file.Root;
            root.Children.Add(PreviewFolder.Added(PreviewFolder.LostAndFoundNid, "Lost and Found", file.Orphans));
            if (options.RecoverDeletedItems || deep)
                root.Children.Add(PreviewFolder.Added(PreviewFolder.RecoveredNid, "Recovered Deleted Items", file.Recover(deep)));
            ct.ThrowIfCancellationRequested();
            return new PreviewSession(file)
            {
                Health = new HealthReport(file.Ndb.Issues),
                RepairSource = new RepairSource(file, deep),
            };
        }
        catch
        {
            file.Dispose();
            throw;
        }
    }

    public List<PreviewItem> GetItems(uint nid, int max)
    {
        lock (File.Sync)
        {
            var items = new List<PreviewItem>();
            RootFolder.All().First(f => f.Nid == nid).Each(false, max, m =>
            {
                if (m == 0) return;
                items.Add(new PreviewItem
                {
                    Nid = Pff.Id(m),
                    Subject = Pff.MessageEntry(m, 0x0037),
                    From = Pff.MessageEntry(m, 0x0C1A),
                    Date = Pff.Date(m),
                    Size = Pff.Value32(m, 0x0E08),
                    HasAttachments = Pff.Count(m, Pff.libpff_message_get_number_of_attachments) > 0,
                    IsRead = (Pff.Value32(m, 0x0E07) & 1) != 0,
                    MessageClass = Pff.MessageEntry(m, 0x001A),
                });
            });
            return items;
        }
    }

    public PreviewDetail GetDetail(uint nid)
    {
        lock (File.Sync)
        {
            nint item = RootFolder.All().SelectMany(f => f.Loose ?? []).FirstOrDefault(i => Pff.Id(i) == nid);
            bool owned = item == 0;
            if (owned && Pff.libpff_file_get_item_by_identifier(File.Handle, nid, ref item, 0) != 1)
                throw new InvalidDataException("The item cannot be read.");
            try { return Detail(item, out _, body: true); }
            finally { if (owned) Pff.Free(ref item); }
        }
    }

    /// <summary>What a message holds; an attachment that cannot be opened is counted in damaged.</summary>
    internal static PreviewDetail Detail(nint m, out int damaged, bool body)
    {
        var attachments = new List<PreviewAttachment>();
        damaged = 0;
        for (int i = 0; i < Pff.Count(m, Pff.libpff_message_get_number_of_attachments); i++)
        {
            nint a = 0;
            if (Pff.libpff_message_get_attachment(m, i, ref a, 0) != 1) { damaged++; continue; }
            Pff.libpff_attachment_get_data_size(a, out ulong size, 0);
            string name = Pff.Entry(a, 0x3707);
            attachments.Add(new PreviewAttachment { FileName = name == "" ? $"Attachment {i + 1}" : name, Size = (long)size });
            Pff.Free(ref a);
        }
        return new PreviewDetail
        {
            Subject = Pff.MessageEntry(m, 0x0037),
            From = Pff.MessageEntry(m, 0x0C1A),
            To = Pff.MessageEntry(m, 0x0E04),
            Cc = Pff.MessageEntry(m, 0x0E03),
            Date = Pff.Date(m),
            Body = body ? Pff.Body(m) : null,
            Attachments = attachments,
        };
    }

    public void Dispose() => File.Dispose();
}
