using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FensaRio.Windows;

/// <summary>Release metadata published beside the installer.</summary>
internal sealed record ReleaseInfo(string Version, string Url, long Size, string Sha256);

/// <summary>
/// The update check: reads the published release metadata, offers a newer release, downloads it and
/// hands the download to the program's own --verify-release path.
/// </summary>
internal static class Updates
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly Uri MetadataAddress = new(AccountClient.Site, "/downloads/windows/release.json");

    /// <summary>Throws unless the metadata names a version, an absolute https address, a positive size
    /// and a lower-case SHA-256.</summary>
    public static void Verify([NotNull] ReleaseInfo? info)
    {
        if (info is null || !System.Version.TryParse(info.Version, out _)
            || !Uri.TryCreate(info.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps
            || info.Size <= 0 || !Regex.IsMatch(info.Sha256 ?? "", "^[0-9a-f]{64}\\z"))
            throw new InvalidDataException("Описание обновления повреждено.");
    }

    /// <summary>The published release when it is newer than this program, otherwise null.</summary>
    public static async Task<ReleaseInfo?> Check(HttpMessageHandler? handler, CancellationToken token)
    {
        using var http = Client(handler);
        var info = await http.GetFromJsonAsync<ReleaseInfo>(MetadataAddress, Json, token).ConfigureAwait(false);
        Verify(info);
        return System.Version.Parse(info.Version) > typeof(Updates).Assembly.GetName().Version ? info : null;
    }

    /// <summary>Downloads the metadata and the installer into the updates folder and returns the
    /// installer's path once the program's own --verify-release accepts it.</summary>
    public static async Task<string> Stage(ReleaseInfo info, HttpMessageHandler? handler, CancellationToken token)
    {
        var folder = Path.Combine(Preferences.DirectoryPath, "updates");
        Directory.CreateDirectory(folder);
        var metadata = Path.Combine(folder, "release.json");
        var file = Path.Combine(folder, Path.GetFileName(new Uri(info.Url).LocalPath) is { Length: > 0 } name ? name : "FensaRioSetup.exe");
        using (var http = Client(handler))
        {
            await File.WriteAllBytesAsync(metadata, await http.GetByteArrayAsync(MetadataAddress, token).ConfigureAwait(false), token).ConfigureAwait(false);
            await using var source = await http.GetStreamAsync(info.Url, token).ConfigureAwait(false);
            await using var target = File.Create(file);
            await source.CopyToAsync(target, token).ConfigureAwait(false);
        }
        var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
        foreach (var argument in new[] { "--verify-release", metadata, file }) start.ArgumentList.Add(argument);
        using var check = Process.Start(start) ?? throw new InvalidDataException("Проверка обновления не запустилась.");
        await check.WaitForExitAsync(token).ConfigureAwait(false);
        return check.ExitCode == 0 ? file : throw new InvalidDataException("Загруженное обновление не прошло проверку.");
    }

    private static HttpClient Client(HttpMessageHandler? handler) =>
        new(handler ?? new HttpClientHandler(), disposeHandler: handler is null) { Timeout = TimeSpan.FromMinutes(10) };
}
