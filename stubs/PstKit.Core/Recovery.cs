// Stand-in for the PST engine: the repair. It saves through the converter's listing writer, with the
// "Lost and Found" and "Recovered Deleted Items" folders that the repair session added.
using PstKit.Core.Conversion;
using PstKit.Core.Ndb;

namespace PstKit.Core.Recovery;

public enum RepairMode { SbFirst, DeepScan }

public sealed class RepairOptions
{
    public RepairMode Mode { get; init; }
    public bool RecoverDeletedItems { get; init; }
    public int? MaxItemsPerFolder { get; init; }
    public bool IncludeAssociatedItems { get; init; }
}

public sealed class HealthReport(List<string> problems)
{
    public List<string> Problems { get; } = problems;
    public bool IsHealthy => Problems.Count == 0;
}

/// <summary>A file opened for repair, with its added folders.</summary>
public sealed class RepairSource(PstFile file, bool usedDeepScan)
{
    public PstFile File { get; } = file;
    public bool UsedDeepScan { get; } = usedDeepScan;
}

public sealed class RepairResult
{
    public required ConversionResult Conversion { get; init; }
}

public static class PstRepairer
{
    public static RepairResult Repair(RepairSource source, string output, RepairOptions options,
        IProgress<ConversionProgress> progress, CancellationToken ct)
        => new() { Conversion = PstConverter.Write(source.File, output, options.MaxItemsPerFolder, options.IncludeAssociatedItems, progress, ct) };
}
