namespace PstKit.App;

using PstKit.UI;

/// <summary>
/// The tool's identity: its name, descriptions, licence suffix and the folder it
/// keeps its data in.
/// </summary>
static class OstTool
{
    /// <summary>
    /// The demo texts must state the same per-folder limit, 25 items, as each other; LicenseSuffix
    /// is left empty and DataFolder names the folder this tool's data is kept in.
    /// </summary>
    public static readonly ToolInfo Info = new ToolInfo
    {
        Id        = "ost",
        Name      = "OST to PST Converter",
        Tagline   = "OST to PST Converter & PST Repair",
        Description = "Converts OST files to PST and repairs damaged PST/OST files. " +
                      "Works without Outlook.",
        DemoDescription = "The demo saves the first 25" +
                          " items of every folder so you can check the result in " +
                          "Outlook. The full version saves everything.",
        DemoShort = "Each saves 25 items per folder.",
        LicenseSuffix = "",
        DataFolder = "PST Tool",
    };
}
