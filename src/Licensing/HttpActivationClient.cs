using System.Net.Http;

namespace PstKit.Core.Licensing;

/// <summary>The licensing server, as LicenseManager asks it.</summary>
public interface IActivationClient
{
    /// <summary>The server's answer: its signature over the key and this PC's id.</summary>
    Task<string> ActivateAsync(string key, string machineId);
    Task ReleaseAsync(string key, string machineId);
}

/// <summary>Posts the key and this PC's id to the activation address, with what is asked in "action".</summary>
public sealed class HttpActivationClient(string url) : IActivationClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public Task<string> ActivateAsync(string key, string machineId) => PostAsync("activate", key, machineId);

    public Task ReleaseAsync(string key, string machineId) => PostAsync("release", key, machineId);

    private async Task<string> PostAsync(string action, string key, string machineId)
    {
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["action"] = action, ["key"] = key, ["machine"] = machineId,
        });
        using HttpResponseMessage response = await Http.PostAsync(url, form);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadAsStringAsync()).Trim();
    }
}
