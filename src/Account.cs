/*
 * Wraps one HttpClient for two jobs: JSON calls to the account portal, and downloading a node list
 * from a subscription link. Login start and status, logout and the profile read all go to paths
 * under Site's /web/account. Node lists come from a subscription link that is validated and moved
 * to the api host first. VpnNode decodes and parses the text, and the nodes are then filtered to
 * published titles, de-duplicated and ordered. Links can be stored encrypted and restored through
 * the same validation, and Import also records header profile details into LinkDetails.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace FensaRio.Windows;

internal sealed record Subscription(bool Active, bool Lifetime, [property: JsonPropertyName("expires_at")] long ExpiresAt, int Slots, [property: JsonPropertyName("sub_url")] string? SubUrl, [property: JsonPropertyName("extra_url")] string? ExtraUrl);

internal sealed class AccountClient : IDisposable
{
    public static readonly Uri Site = new("https://portal.example/");
    private static readonly JsonSerializerOptions ProfileJson = new(JsonSerializerDefaults.Web);
    private readonly HttpClient http;
    public LinkedProfile? LinkDetails { get; private set; }

    public AccountClient(HttpMessageHandler? handler = null)
    {
        // The default handler turns off redirects and keeps cookies, so the session cookies from
        // the login calls are sent on later calls from this client. A handler passed in by the
        // caller replaces both of these settings.
        handler ??= new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() };
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(12), MaxResponseContentBufferSize = 1024 * 1024 };
    }

    /// <summary>
    /// The input is trimmed first. The path must be /sub/&lt;id&gt;, /sub/&lt;id&gt;/mob or
    /// /sub/mob/&lt;id&gt;, each with an optional trailing slash, and the query must be empty,
    /// ?mob=1 or ?extra=1.
    /// </summary>
    internal static Uri ValidateSubscription(string value)
    {
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != "https" || !uri.IsDefaultPort
            || uri.Host is not ("api.portal.example" or "portal.example") || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0
            || !Regex.IsMatch(uri.AbsolutePath, "^/sub/(?:mob/[A-Za-z0-9_-]+|[A-Za-z0-9_-]+(?:/mob)?)/?$")
            || uri.Query is not ("" or "?mob=1" or "?extra=1"))
            throw new InvalidOperationException("Нужна HTTPS-ссылка подписки FensaRio из раздела «Моя подписка».");
        var parts = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Trace: /sub/mob/abc splits to ["sub","mob","abc"] and gives abc, while /sub/abc/mob
        // gives parts[1], which is also abc. Both therefore become the same api-host URI with the
        // query dropped.
        var id = parts is ["sub", "mob", { } mobile] ? mobile : parts[1];
        return new UriBuilder(uri) { Host = "api.portal.example", Path = "/sub/" + id, Query = "" }.Uri;
    }
    /// <summary>
    /// Protection uses DPAPI with user scope, so only the same Windows user can restore the value.
    /// RestoreLink validates again after decrypting, so a value that decrypts to a bad link throws.
    /// </summary>
    internal static string ProtectLink(Uri uri)
        => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(uri.AbsoluteUri), null, DataProtectionScope.CurrentUser));
    internal static Uri RestoreLink(string encrypted)
        => ValidateSubscription(Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, DataProtectionScope.CurrentUser)));
    /// <summary>
    /// Wraps the link in an active subscription so that Nodes will fetch it, with the profile
    /// header requested.
    /// </summary>
    internal Task<List<VpnNode>> Import(Uri link, CancellationToken token) => Nodes(new Subscription(true, false, 0, 0, link.AbsoluteUri, null), token, readProfile: true);
    public Task<LoginAttempt> Start(CancellationToken token) => Post<LoginAttempt>("/telegram/start", new { }, token);
    public Task<LoginStatus> Check(string id, CancellationToken token) => Post<LoginStatus>("/telegram/status", new { id }, token);
    public Task SignOut(CancellationToken token) => Post<JsonElement>("/logout", new { }, token);

    public async Task<Account> Profile(CancellationToken token)
    {
        using var response = await http.GetAsync(new Uri(Site, "/web/account"), token).ConfigureAwait(false);
        return await Read<Account>(response, token).ConfigureAwait(false);
    }

    public async Task<List<VpnNode>> Nodes(Subscription subscription, CancellationToken token, bool readProfile = false)
    {
        // An inactive subscription or a missing URL returns an empty list without sending any
        // request.
        if (!subscription.Active || subscription.SubUrl is null) return [];
        var nodes = await ReadNodes(subscription.SubUrl, token, readProfile).ConfigureAwait(false);
        if (nodes.Count == 0) throw new InvalidDataException("В подписке нет доступных узлов. Проверь срок, трафик и лимит устройств в кабинете.");
        // Titles that PublishedTitle maps to null are dropped, and DistinctBy keeps the first node
        // for each title. OrderBy is stable, so after the two Wi-Fi titles the other nodes keep
        // the server's order.
        return nodes.Select(node => (node, title: VpnNode.PublishedTitle(node.Title))).Where(item => item.title is not null)
            .DistinctBy(item => item.title)
            .OrderBy(item => item.title == VpnNode.WifiFirst ? 0 : item.title == VpnNode.WifiSecond ? 1 : 2)
            .Select(item => item.node with { Title = item.title! }).ToList();
    }

    private async Task<List<VpnNode>> ReadNodes(string link, CancellationToken token, bool readProfile = false)
    {
        var uri = ValidateSubscription(link);
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.UserAgent.ParseAdd("FensaRioWindows/0.1");
        // LinkDetails is only replaced when this header was requested, and it becomes null if the
        // response has no usable profile.
        if (readProfile) request.Headers.Add("X-FensaRio-Profile", "1");
        using var response = await http.SendAsync(request, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        if (readProfile) LinkDetails = ParseProfile(response);
        var value = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        string payload;
        // A FormatException here means the body is not a subscription encoding, for example an
        // HTML page.
        try { payload = VpnNode.DecodeSubscription(value); }
        catch (FormatException) { throw new HttpRequestException("Сервер вернул страницу вместо списка узлов. Обнови подписку и повтори."); }
        var nodes = VpnNode.ParseLines(payload).ToList();
        // With no parsed nodes, the server may instead send one loopback vless link whose user
        // info is Guid.Empty and whose fragment carries a reason. A reason that matches none of
        // the three phrases falls through, and Nodes then reports its generic error.
        if (nodes.Count == 0 && Uri.TryCreate(payload.Trim(), UriKind.Absolute, out var placeholder)
            && placeholder.Scheme == "vless" && placeholder.IsLoopback && Guid.TryParse(placeholder.UserInfo, out var id) && id == Guid.Empty)
        {
            var reason = Uri.UnescapeDataString(placeholder.Fragment);
            if (reason.Contains("лимит устройств", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Достигнут лимит устройств. Проверь подключённые устройства в боте FensaRio.");
            if (reason.Contains("трафик исчерпан", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Трафик подписки исчерпан.");
            if (reason.Contains("подписка недействительна", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Подписка неактивна. Проверь срок в личном кабинете.");
        }
        return nodes;
    }

    internal static LinkedProfile? ParseProfile(HttpResponseMessage response)
    {
        // A header that is missing, empty or longer than 1024 characters yields null.
        if (!response.Headers.TryGetValues("x-fensario-profile", out var values) || values.FirstOrDefault() is not { Length: > 0 and <= 1024 } code) return null;
        try
        {
            var profile = JsonSerializer.Deserialize<LinkedProfile>(Convert.FromBase64String(code), ProfileJson);
            // Negative counts, or an Expires value outside the range, discard the profile. Bad
            // base64 or bad JSON returns null rather than throwing.
            return profile is { Slots: >= 0, Used: >= 0, Expires: >= 0 and <= 253402300799 } ? profile : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException) { return null; }
    }

    private async Task<T> Post<T>(string path, object data, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(Site, "/web/account" + path)) { Content = JsonContent.Create(data) };
        request.Headers.Add("Origin", Site.GetLeftPart(UriPartial.Authority));
        using var response = await http.SendAsync(request, token).ConfigureAwait(false);
        return await Read<T>(response, token).ConfigureAwait(false);
    }

    private static async Task<T> Read<T>(HttpResponseMessage response, CancellationToken token)
    {
        // A non-success status throws HttpRequestException, and a JSON null body throws below, so
        // callers never receive null.
        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync<T>(token).ConfigureAwait(false);
        if (result is null) throw new InvalidOperationException("Кабинет вернул пустой ответ.");
        return result;
    }

    /// <summary>
    /// Disposing the client also disposes its handler, including one supplied by the caller.
    /// </summary>
    public void Dispose() => http.Dispose();
}
