using System.ComponentModel;
using System.Diagnostics;

namespace PstKit.App;

/// <summary>Hands addresses and folders to the desktop; where that fails, the program goes on.</summary>
public static class Shell
{
    /// <summary>Opens a web or mailto: address in the user's own program.</summary>
    public static void Open(string address)
    {
        try
        {
            if (OperatingSystem.IsWindows()) Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
            else Process.Start("xdg-open", address);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
    }

    /// <summary>Shows the folder that holds path, with the file selected where the desktop can.</summary>
    public static void ShowInExplorer(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            try { Process.Start("explorer.exe", $"/select,\"{path}\""); }
            catch (Win32Exception) { }
        }
        else Open(Path.GetDirectoryName(path) ?? path);
    }
}
