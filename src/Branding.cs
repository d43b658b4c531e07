namespace PstKit.App;

/// <summary>
/// The product's names, colours, addresses and keys. Names and the data folder come from
/// OstTool.Info. The seller's keys and activation address are not known here, so they stay empty:
/// every start is then a demo and no key is activated online.
/// </summary>
public sealed record Branding
{
    public string AppTitle { get; init; } = "";
    public string ProductName { get; init; } = "";
    public string FullProductName { get; init; } = "";
    public string Tagline { get; init; } = "";
    public string Description { get; init; } = "";
    public string Website { get; init; } = "https://example.com";
    public string ProductCode { get; init; } = "";
    public string PublicKey { get; init; } = "";
    public string ActivationPublicKey { get; init; } = "";
    public string ActivationUrl { get; init; } = "";
    public string DataDirectory { get; init; } = "";
    public string LocalDataDirectory { get; init; } = "";
    public string Accent { get; init; } = "#387B75";
    public string AccentHover { get; init; } = "#2C625D";
    public string AccentSoft { get; init; } = "#EAF3F2";

    public static Branding Load()
    {
        var info = OstTool.Info;
        return new Branding
        {
            AppTitle = info.Tagline,
            ProductName = info.Name,
            FullProductName = info.Name + info.LicenseSuffix,
            Tagline = info.Tagline,
            Description = info.Description,
            ProductCode = info.Id,
            DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), info.DataFolder),
            LocalDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), info.DataFolder),
        };
    }

    /// <summary>A mailto: address to the sales address with the subject and body filled in.</summary>
    public string MailTo(string subject, string body)
        => $"mailto:sales@example.com?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}";
}
