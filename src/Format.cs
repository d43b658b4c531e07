/*
 * Turns byte counts, item counts and time spans into the short English text the screens show, with
 * the singular or plural word chosen by the count.
 */
namespace PstKit.App;

/// <summary>Numbers, sizes and times as the screens show them.</summary>
public static class Format
{
    /// <summary>
    /// Steps are powers of 1024: 1536 gives "1.5 KB", anything under 1024 goes through Plural as
    /// bytes, and only GB keeps two decimals.
    /// </summary>
    public static string Size(long bytes) => bytes switch
    {
        < 1024 => Plural(bytes, "byte"),
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):0.#} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):0.##} GB",
    };

    /// <summary>"1 item", "4,532 items".</summary>
    public static string Plural(long count, string word) => $"{count:N0} {word}{(count == 1 ? "" : "s")}";

    public static string Were(long count) => count == 1 ? "was" : "were";

    /// <summary>
    /// Under a minute only whole seconds show, and negatives show as 0 s; 90 s gives "1 min 30 s",
    /// and 3700 s gives "1 h 1 min", dropping the seconds.
    /// </summary>
    public static string Duration(TimeSpan t) => t.TotalSeconds < 60 ? $"{Math.Max(0, (int)t.TotalSeconds)} s"
        : t.TotalHours < 1 ? $"{t.Minutes} min {t.Seconds} s"
        : $"{(int)t.TotalHours} h {t.Minutes} min";
}
