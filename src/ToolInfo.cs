namespace PstKit.UI;

/// <summary>What a tool of the kit is called and where it keeps its data.</summary>
public sealed class ToolInfo
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Tagline { get; init; } = "";
    public string Description { get; init; } = "";
    public string DemoDescription { get; init; } = "";
    public string DemoShort { get; init; } = "";
    public string LicenseSuffix { get; init; } = "";
    public string DataFolder { get; init; } = "";
}
