using System.Text.Json;
using AldaLor.Core;

namespace AldaLor.Services;

/// <summary>What the site says about the app: the lowest version still allowed, the download page and the newest build.</summary>
internal sealed record AppStatus(Version MinVersion, string? DownloadUrl, UpdateInfo? Latest);

/// <summary>The app's one HTTP client and the address of its site (status and updates).</summary>
internal static class ApiService
{
    internal static readonly HttpClient Http = new();

    internal static string BaseUrl =>
        Environment.GetEnvironmentVariable("ALDALOR_STATUS_URL") is { Length: > 0 } url ? url.TrimEnd('/') + "/" : "https://status.example/";
}

/// <summary>The status check against the site.</summary>
internal static class OnlineService
{
    internal static Version AppVersion { get; } = typeof(OnlineService).Assembly.GetName().Version ?? new Version(1, 0);

    /// <summary>The site's status, or null when it could not be had within <paramref name="timeout"/>.</summary>
    internal static async Task<AppStatus?> GetStatusAsync(TimeSpan timeout)
    {
        try
        {
            using var cancel = new CancellationTokenSource(timeout);
            using var response = await ApiService.Http.GetAsync(ApiService.BaseUrl + "status", cancel.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            var root = doc.RootElement;
            return new AppStatus(
                Version.Parse(root.GetProperty("minVersion").GetString() ?? "0.0"),
                root.TryGetProperty("downloadUrl", out var page) ? page.GetString() : null,
                root.TryGetProperty("latest", out var latest) ? UpdateService.Read(latest) : null);
        }
        catch (Exception ex)
        {
            Logger.Warn("Status check: " + ex.Message);
            return null;
        }
    }

    /// <summary>Where the build of <paramref name="version"/> is downloaded from.</summary>
    internal static string UpdateFileUrl(Version version) => $"{ApiService.BaseUrl}download/{version.ToString(3)}";
}
