/*
 * Checks how Preferences picks the rule lists for the active mode, how typed addresses become
 * domains, which extra VK domains join the site rules, and how program paths map to presets. Each
 * test works only through static helpers or a fresh Preferences, so no state passes between tests.
 */
namespace FensaRio.Windows.Tests;

public class RulesTests
{
    [Fact]
    public void PreferencesKeepEachModesRules()
    {
        var preferences = Preferences.Deserialize("""
            {
              "Sites": [{ "Domain": "vk.com", "IncludeSubdomains": true }],
              "Programs": [{ "Path": "", "Enabled": false, "Preset": "discord" }, { "Path": "tool.exe" }, { "Path": "", "Preset": "discord" }],
              "Folders": [{ "Path": "C:\\Games" }],
              "VpnSites": [{ "Domain": "youtube.com", "IncludeSubdomains": false, "Enabled": false }],
              "VpnPrograms": [{ "Path": "", "Enabled": false, "Preset": "steam" }, { "Path": "", "Enabled": false, "Preset": "steam" }]
            }
            """);

        Assert.Equal("vk.com", Assert.Single(preferences.RoutingSites).Domain);
        // The two discord entries come out as one enabled rule placed before tool.exe, and the
        // rule with an empty path is kept because its preset stands in for the path.
        Assert.Equal([new AppRule("", true, "discord"), new AppRule("tool.exe")], preferences.RoutingPrograms);
        Assert.Equal("C:\\Games", Assert.Single(preferences.RoutingFolders).Path);
        // In the normal mode, enabled routing rules make the tunnel needed.
        Assert.True(preferences.UsesTunnel);

        preferences.VpnOnlySelected = true;
        // Setting VpnOnlySelected switches every Routing list to the Vpn lists, and disabled
        // entries such as youtube.com stay listed.
        Assert.Equal("youtube.com", Assert.Single(preferences.RoutingSites).Domain);
        Assert.Equal([new AppRule("", false, "steam")], preferences.RoutingPrograms);
        Assert.Empty(preferences.RoutingFolders);
        // With only disabled VPN rules, the tunnel is not needed, and one enabled folder added to
        // VpnFolders turns it back on.
        Assert.False(preferences.UsesTunnel);
        preferences.VpnFolders.Add(new FolderRule("D:\\Work"));
        Assert.True(preferences.UsesTunnel);
    }

    [Fact]
    public void DomainsAreNormalisedOrRejected()
    {
        // Whitespace, scheme, path, query and the trailing dot are stripped, and the host is
        // lowercased.
        Assert.Equal("vk.com", Preferences.DomainFrom(" https://VK.com./feed?w=1 "));
        // The port is dropped too.
        Assert.Equal("mail.ru", Preferences.DomainFrom("http://mail.ru:8080"));
        // Non-ASCII names come back in punycode form.
        Assert.Equal("xn--e1afmkfd.xn--p1ai", Preferences.DomainFrom("пример.рф"));
        // Rejected inputs: empty text, a single-label name, a non-HTTP scheme, user info before
        // the host, and an IP address.
        foreach (var rejected in new[] { "", "localhost", "ftp://vk.com", "https://me@vk.com", "192.168.1.1" })
            Assert.Throws<InvalidOperationException>(() => Preferences.DomainFrom(rejected));
    }

    [Fact]
    public void VkResourcesJoinOnlyAnEnabledRuleWithSubdomainsOutsideVpnOnlyMode()
    {
        // Puts the sites in Sites or VpnSites to match the mode, then returns only the domains.
        static string[] Enabled(bool vpnOnly, params SiteRule[] sites) => SiteRouting.Enabled(vpnOnly
            ? new Preferences { VpnOnlySelected = true, VpnSites = [.. sites] }
            : new Preferences { Sites = [.. sites] }).Select(site => site.Domain).ToArray();

        var withOrigins = Enabled(false, new SiteRule("VK.com", true), new SiteRule("userapi.com", false));
        // The VK domains follow the user's rules, the user's spelling "VK.com" is kept, and
        // userapi.com is not added a second time.
        Assert.Equal(["VK.com", "userapi.com", "vk.ru", "vkvideo.ru", "vk-portal.net", "vkuseraudio.net", "vkuservideo.net", "vkuserphoto.ru"], withOrigins);
        Assert.Equal(["vk.com"], Enabled(true, new SiteRule("vk.com", true)));
        Assert.Equal(["vk.com"], Enabled(false, new SiteRule("vk.com", false)));
        // The third SiteRule argument disables the rule, and then no extras appear.
        Assert.Empty(Enabled(false, new SiteRule("vk.com", true, false)));
    }

    [Fact]
    public void PresetsAreRecognisedFromPaths()
    {
        // Only the file name counts, matched without regard to case and in any folder.
        Assert.Same(AppPreset.Discord, AppPreset.FromPath(Path.Combine("Apps", "Discord", "DISCORDCANARY.EXE")));
        Assert.Same(AppPreset.Codex, AppPreset.FromPath(@"C:\Program Files\WindowsApps\OpenAI.Codex_1.4.0.0_x64__2p2nqsd0c76g0\app\Codex.exe"));
        // A different package suffix after the Codex folder name gives no preset.
        Assert.Null(AppPreset.FromPath(@"C:\Program Files\WindowsApps\OpenAI.Codex_1.4.0.0_x64__0000000000000\app\Codex.exe"));
        Assert.Null(AppPreset.FromPath(Path.Combine("Apps", "notepad.exe")));
    }
}
