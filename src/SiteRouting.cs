/*
 * Expands the user's site rules into the list routing uses. Every enabled rule is returned as is.
 * If VPN-only mode is off and an enabled subdomain rule names one of the entrypoint domains, each
 * related origin domain that has no rule of its own is added as an enabled subdomain rule.
 */
namespace FensaRio.Windows;

internal static class SiteRouting
{
    private static readonly HashSet<string> VkEntrypoints = new(StringComparer.OrdinalIgnoreCase) { "vk.ru", "vk.com", "vkvideo.ru" };
    private static readonly string[] VkOrigins =
    [
        "vk.ru", "vk.com", "vkvideo.ru", "vk-portal.net",
        "userapi.com", "vkuseraudio.net", "vkuservideo.net", "vkuserphoto.ru"
    ];

    internal static bool IncludesVkResources(SiteRule rule, bool onlySelected) =>
        !onlySelected && rule.Enabled && rule.IncludeSubdomains && VkEntrypoints.Contains(rule.Domain);

    internal static IEnumerable<SiteRule> Enabled(Preferences preferences)
    {
        var sites = preferences.RoutingSites;
        foreach (var site in sites.Where(site => site.Enabled))
            yield return site;

        if (!sites.Any(site => IncludesVkResources(site, preferences.VpnOnlySelected)))
            yield break;

        // Disabled rules count too, so turning an origin's rule off keeps that origin out.
        var configured = sites.Select(site => site.Domain).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var origin in VkOrigins.Where(origin => !configured.Contains(origin)))
            yield return new SiteRule(origin, true, true);
    }
}
