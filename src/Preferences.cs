/*
 * Keeps user settings as indented JSON under local application data, falling back to defaults when
 * the file cannot be read or parsed. VpnOnlySelected picks which of two parallel rule sets the
 * Routing properties expose; Deserialize collapses duplicate program rules on load.
 */
namespace FensaRio.Windows;

using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed class Preferences
{
    public static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FensaRio VPN");
    private static string FilePath => Path.Combine(DirectoryPath, "preferences.json");

    public bool AutomaticServer { get; set; } = true;
    public bool TelegramWelcomeAcknowledged { get; set; }
    public bool SoundFeedback { get; set; }
    public string? PreferredServerName { get; set; }
    public string? ProtectedSubscription { get; set; }
    public bool VpnOnlySelected { get; set; }
    public List<SiteRule> Sites { get; set; } = [];
    public List<AppRule> Programs { get; set; } = [];
    public List<FolderRule> Folders { get; set; } = [];
    public List<SiteRule> VpnSites { get; set; } = [];
    public List<AppRule> VpnPrograms { get; set; } = [];
    public List<FolderRule> VpnFolders { get; set; } = [];
    [JsonIgnore]
    public List<SiteRule> RoutingSites => VpnOnlySelected ? VpnSites : Sites;
    [JsonIgnore]
    public List<AppRule> RoutingPrograms => VpnOnlySelected ? VpnPrograms : Programs;
    [JsonIgnore]
    public List<FolderRule> RoutingFolders => VpnOnlySelected ? VpnFolders : Folders;
    /// <summary>
    /// Ordinary mode always tunnels; VPN-only mode tunnels only while some VPN rule is enabled, so
    /// all VPN rules disabled gives false.
    /// </summary>
    [JsonIgnore]
    public bool UsesTunnel => !VpnOnlySelected
        || VpnSites.Any(rule => rule.Enabled) || VpnPrograms.Any(rule => rule.Enabled) || VpnFolders.Any(rule => rule.Enabled);

    public static Preferences Load()
    {
        try
        {
            return Deserialize(File.ReadAllText(FilePath));
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    internal static Preferences Deserialize(string json)
    {
        var preferences = JsonSerializer.Deserialize<Preferences>(json) ?? new();
        preferences.Programs = MergeAppPresets(preferences.Programs);
        preferences.VpnPrograms = MergeAppPresets(preferences.VpnPrograms);
        return preferences;
    }

    /// <summary>
    /// Groups case-insensitively by definition key, else Preset, else Path; a group led by a preset
    /// rule becomes one rule for that key, enabled if any member was, while other groups keep their
    /// first entry.
    /// </summary>
    private static List<AppRule> MergeAppPresets(List<AppRule> rules) => rules
        .GroupBy(rule => rule.Definition?.Key ?? rule.Preset ?? rule.Path, StringComparer.OrdinalIgnoreCase)
        .Select(group => group.First().Definition is { } preset
            ? new AppRule("", group.Any(rule => rule.Enabled), preset.Key)
            : group.First())
        .ToList();

    public void Save()
    {
        Directory.CreateDirectory(DirectoryPath);
        // Writing a side file and moving it over the real one keeps the old settings if the write
        // fails midway.
        var temporaryFilePath = FilePath + ".new";
        File.WriteAllText(temporaryFilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporaryFilePath, FilePath, overwrite: true);
    }

    public static string DomainFrom(string input)
    {
        var value = input.Trim();
        if (!value.Contains("://", StringComparison.Ordinal)) value = "https://" + value;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https")
            || uri.HostNameType != UriHostNameType.Dns
            || uri.UserInfo.Length > 0
            || !uri.Host.Contains('.'))
            throw new InvalidOperationException("Введи домен или ссылку на сайт, например vk.com.");
        return new IdnMapping().GetAscii(uri.Host.TrimEnd('.')).ToLowerInvariant();
    }
}
