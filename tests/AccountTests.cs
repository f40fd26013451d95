using System.Net.Http;
using System.Text;
using static FensaRio.Windows.Tests.Portal;

namespace FensaRio.Windows.Tests;

public class AccountTests
{
    private const string Link = "https://portal.example/sub/abc";

    [Fact]
    public async Task TelegramSignInShowsTheAccountAndListsItsServers()
    {
        // Each status request takes the next answer. A third request would make Dequeue throw.
        var statuses = new Queue<string>(["pending", "confirmed"]);
        // Covers a flag before a title, a repeated title, an empty title and a line that is not a
        // node.
        var list = string.Join("\n", Node("Wi-Fi Второй", "b.example"), Node("🇳🇱 Wi-Fi Первый", "a.example"),
            Node("Wi-Fi Первый", "c.example"), Node("", "d.example"), "vless://not-a-node", Node("YouTube · Без рекламы", "y.example"));
        using var portal = new Portal(request => request.RequestUri!.AbsolutePath switch
        {
            "/web/account/telegram/start" => Json("""{"id":"a1","bot_url":"https://t.me/fensario_bot?start=a1"}"""),
            "/web/account/telegram/status" => Json($$"""{"status":"{{statuses.Dequeue()}}"}"""),
            "/web/account" => Json($$$"""{"user":{"id":7,"username":"ivan"},"subscription":{"active":true,"lifetime":false,"expires_at":1900000000,"slots":3,"sub_url":"{{{Link}}}"}}"""),
            "/sub/abc" when request.RequestUri.Host == "api.portal.example" => Text(Convert.ToBase64String(Encoding.UTF8.GetBytes(list))),
            "/web/account/logout" => Json("{}"),
            _ => Missing(),
        });
        using var client = new AccountClient(portal);

        var attempt = await client.Start(default);
        Assert.Equal("https://t.me/fensario_bot?start=a1", attempt.BotUrl);
        Assert.Equal("pending", (await client.Check(attempt.Id, default)).Status);
        Assert.Equal("confirmed", (await client.Check(attempt.Id, default)).Status);
        var account = await client.Profile(default);
        Assert.Equal("ivan", account.User.Username);
        var nodes = await client.Nodes(account.Subscription, default);
        // The flagged and repeated titles collapse to one entry. The empty title and the bad line
        // are dropped, and the order is not the input order.
        Assert.Equal(["Wi-Fi Первый", "Wi-Fi Второй", "YouTube · Без рекламы"], nodes.Select(node => node.Title));
        // The first of the repeated titles keeps its endpoint.
        Assert.Equal("a.example", nodes[0].Endpoint.Host);
        await client.SignOut(default);
        Assert.Equal("/web/account/logout", portal.Requests[^1].RequestUri!.AbsolutePath);
        // The logout request carries the portal's origin.
        Assert.Equal("https://portal.example", portal.Requests[^1].Headers.GetValues("Origin").Single());
    }

    [Fact]
    public void SubscriptionLinksAreValidated()
    {
        // All three, including the one that needs trimming and the two "mob" forms, reduce to the
        // same api link.
        foreach (var accepted in new[] { Link, "https://api.portal.example/sub/abc/mob?mob=1", " https://portal.example/sub/mob/abc?extra=1 " })
            Assert.Equal("https://api.portal.example/sub/abc", AccountClient.ValidateSubscription(accepted).AbsoluteUri);
        // Rejected: empty, plain http, another host, a port, user info, a fragment, a query on the
        // plain form, and a path outside /sub.
        foreach (var rejected in new[] { "", "http://portal.example/sub/abc", "https://evil.example/sub/abc", "https://portal.example:8443/sub/abc",
                     "https://me@portal.example/sub/abc", "https://portal.example/sub/abc#x", "https://portal.example/sub/abc?x=1", "https://portal.example/abc" })
            Assert.Throws<InvalidOperationException>(() => AccountClient.ValidateSubscription(rejected));
    }

    [Fact]
    public async Task ImportReadsTheLinksProfileAndItsNodes()
    {
        // The profile comes back as base64 JSON in a response header. Serving adds it only when
        // the request asks for it with X-FensaRio-Profile.
        var profile = Convert.ToBase64String("""{"username":"ivan","slots":3,"used":1,"expires":1900000000,"lifetime":false}"""u8);
        using var client = Serving(Node("Wi-Fi Первый", "a.example"), profile);
        var nodes = await client.Import(AccountClient.ValidateSubscription(Link), default);
        Assert.Equal("Wi-Fi Первый", Assert.Single(nodes).Title);
        Assert.Equal(new LinkedProfile("ivan", 3, 1, 1900000000, false), client.LinkDetails);

        var negative = Convert.ToBase64String("""{"username":"ivan","slots":3,"used":-1,"expires":0,"lifetime":true}"""u8);
        // A negative count and a 1028-character header each leave LinkDetails null, while the
        // import itself succeeds.
        foreach (var rejected in new[] { negative, new string('A', 1028) })
        {
            using var other = Serving(Node("Wi-Fi Первый", "a.example"), rejected);
            await other.Import(AccountClient.ValidateSubscription(Link), default);
            Assert.Null(other.LinkDetails);
        }
    }

    [Fact]
    public async Task PlaceholderListsAndPagesBecomeMessages()
    {
        foreach (var (reason, message) in new[] { ("Достигнут лимит устройств", "лимит устройств"), ("Трафик исчерпан", "Трафик подписки исчерпан"),
                     ("Подписка недействительна", "Подписка неактивна"), ("Что-то иное", "нет доступных узлов") })
        {
            // A placeholder node carries its reason in the fragment. Known reasons map to their
            // own message, and any other reason to the generic one.
            using var client = Serving($"vless://00000000-0000-0000-0000-000000000000@127.0.0.1:1#{Uri.EscapeDataString(reason)}");
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => client.Import(AccountClient.ValidateSubscription(Link), default));
            Assert.Contains(message, error.Message);
        }
        // A page in place of a list fails as an HTTP error.
        using var page = Serving("<html><body>Вход</body></html>");
        await Assert.ThrowsAsync<HttpRequestException>(() => page.Import(AccountClient.ValidateSubscription(Link), default));
    }

    /// <summary>
    /// Answers every path with the same body.
    /// </summary>
    private static AccountClient Serving(string body, string? profile = null) => new(new Portal(request =>
    {
        var response = Text(body);
        if (profile is not null && request.Headers.Contains("X-FensaRio-Profile")) response.Headers.Add("x-fensario-profile", profile);
        return response;
    }));
}
