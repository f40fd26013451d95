using System.Text;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FensaRio.Windows;

internal sealed record VpnNode(string Title, Uri Endpoint, IReadOnlyDictionary<string, string> Parameters)
{
    internal const string WifiFirst = "Wi-Fi Первый", WifiSecond = "Wi-Fi Второй", Youtube = "YouTube · Без рекламы";
    /// <summary>
    /// Matches the whole remaining title ignoring case, allowing hyphen, space or nothing inside
    /// wi-fi and an optional dash or dot before the YouTube suffix.
    /// </summary>
    private static readonly Regex PublishedName = new(
        @"^(?:wi[-\u2010\u2011\s]?fi\s+(первый|второй)|youtube\s*(?:[·•–—-]\s*)?без рекламы)\s*$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Missing type defaults to tcp, and raw is reported as tcp.
    /// </summary>
    public string Transport => Get("type", "tcp") is "raw" ? "tcp" : Get("type", "tcp");
    public string Get(string key, string fallback = "") => Parameters.GetValueOrDefault(key, fallback);
    private static readonly UnicodeCategory[] IgnoredPrefixCategories = [
        UnicodeCategory.NonSpacingMark, UnicodeCategory.Format, UnicodeCategory.ModifierSymbol, UnicodeCategory.OtherSymbol];
    internal static string? PublishedTitle(string? title)
    {
        if (title is null) return null;
        // Leading whitespace, marks and symbols such as emoji are skipped; the count is in UTF-16
        // units so the slice stays aligned with surrogate pairs.
        int prefix = 0;
        foreach (var rune in title.EnumerateRunes())
        {
            if (Rune.IsWhiteSpace(rune)
                || Array.IndexOf(IgnoredPrefixCategories, Rune.GetUnicodeCategory(rune)) >= 0)
            {
                prefix += rune.Utf16SequenceLength;
                continue;
            }
            break;
        }
        var match = PublishedName.Match(title[prefix..]);
        return match.Success
            ? match.Groups[1].Success
                ? match.Groups[1].Value.Equals("первый", StringComparison.OrdinalIgnoreCase) ? WifiFirst : WifiSecond
                : Youtube
            : null;
    }
    internal static string DecodeSubscription(string subscription)
    {
        var source = subscription.Trim().TrimStart('\uFEFF');
        if (!source.Split('\n', StringSplitOptions.TrimEntries).Any(line =>
            line.StartsWith("vless://", StringComparison.OrdinalIgnoreCase)))
            source = Encoding.UTF8.GetString(Convert.FromBase64String(source.Replace('-', '+').Replace('_', '/')
                .PadRight((source.Length + 3) / 4 * 4, '=')));
        return source;
    }
    public static IEnumerable<VpnNode> Parse(string subscription) => ParseLines(DecodeSubscription(subscription));

    internal static IEnumerable<VpnNode> ParseLines(string source)
    {
        foreach (var line in source.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Skips lines that are not vless, lack a port (Uri reports -1), carry no non-empty
            // GUID as user info, or point at loopback.
            if (!Uri.TryCreate(line, UriKind.Absolute, out var endpoint) || endpoint.Scheme != "vless"
                || endpoint.Port is < 1 or > 65535 || !Guid.TryParse(endpoint.UserInfo, out var user)
                || user == Guid.Empty || endpoint.IsLoopback)
                continue;
            // Keys match case-insensitively and the first occurrence wins; pairs without an equals
            // sign are dropped.
            var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in endpoint.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var values = pair.Split('=', 2);
                if (values.Length == 2) query.TryAdd(Uri.UnescapeDataString(values[0]), Uri.UnescapeDataString(values[1]));
            }
            var node = new VpnNode(Uri.UnescapeDataString(endpoint.Fragment.TrimStart('#')), endpoint, query);
            if (node.Transport is "tcp" or "grpc" or "xhttp" or "ws"
                && node.Get("security", "") is "reality" or "tls")
                yield return node;
        }
    }
}
