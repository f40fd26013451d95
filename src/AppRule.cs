using System.Text.Json.Serialization;

namespace FensaRio.Windows;

/// <summary>A Windows app or game in the whitelist.</summary>
internal sealed record AppRule(
    string Path,
    bool Enabled = true,
    string? Preset = null)
{
    /// <summary>The preset named by <see cref="Preset"/>, otherwise the one recognised from the path.</summary>
    [JsonIgnore]
    public AppPreset? Definition =>
        Preset is { } key
            ? AppPreset.All.FirstOrDefault(item => item.Key == key)
            : AppPreset.FromPath(Path);
}

/// <summary>
/// A preset matches an app either by file name in Executables or, when Executables is empty, by
/// PackagePathPattern on the full path.
/// </summary>
internal sealed record AppPreset(
    string Key,
    string Title,
    string[] Executables,
    string? PackagePathPattern = null)
{
    // Codex's current Store package can change its revision between updates; pin the stable
    // package and publisher identity, then let only the version-specific parts vary.
    private const string CodexPackagePath = @"(?i)(?:^|[\\/])WindowsApps[\\/]OpenAI\.Codex_[^\\/_]+_[^\\/_]+_[^\\/_]*_2p2nqsd0c76g0[\\/].+\.exe$";

    public static readonly AppPreset Codex = new(
        Key: "codex",
        Title: "Codex",
        Executables: [],
        PackagePathPattern: CodexPackagePath);

    public static readonly AppPreset Discord = new(
        Key: "discord",
        Title: "Discord",
        Executables: ["Discord.exe", "DiscordPTB.exe", "DiscordCanary.exe"]);

    public static readonly AppPreset Dota = new(
        Key: "dota2",
        Title: "Dota 2",
        Executables: ["dota2.exe"]);

    /// <summary>
    /// Order here is the order presets are listed; keys must stay unique because rules look them up
    /// by Key.
    /// </summary>
    public static readonly AppPreset[] All =
    [
        new(Key: "steam", Title: "Steam",
            Executables: ["steam.exe", "steamwebhelper.exe", "SteamService.exe", "GameOverlayUI.exe"]),
        new(Key: "cs2", Title: "Counter-Strike 2 (CS2)",
            Executables: ["cs2.exe"]),
        Codex,
        Discord,
        Dota,
    ];

    /// <summary>
    /// Only Codex, Discord and Dota are recognised from a path; Steam and CS2 are reached only
    /// through a saved Preset key.
    /// </summary>
    public static AppPreset? FromPath(string path)
    {
        // The package pattern goes first because Codex has no executable names to compare.
        if (System.Text.RegularExpressions.Regex.IsMatch(path, CodexPackagePath))
        {
            return Codex;
        }

        // Only the file name is compared, ignoring case, so any folder holding Discord.exe
        // matches.
        var file = System.IO.Path.GetFileName(path);
        if (Discord.Executables.Contains(file, StringComparer.OrdinalIgnoreCase))
        {
            return Discord;
        }

        return Dota.Executables.Contains(file, StringComparer.OrdinalIgnoreCase)
            ? Dota
            : null;
    }
}
