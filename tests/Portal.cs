using System.Net;
using System.Net.Http;
using System.Text;

namespace FensaRio.Windows.Tests;

/// <summary>Plays the portal for AccountClient and Updates: each request is answered by the test's function.</summary>
internal sealed class Portal(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        Requests.Add(request);
        return Task.FromResult(answer(request));
    }

    public static HttpResponseMessage Json(string json) => new(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
    public static HttpResponseMessage Text(string text) => new(HttpStatusCode.OK) { Content = new StringContent(text) };
    public static HttpResponseMessage Missing() => new(HttpStatusCode.NotFound);

    /// <summary>A vless line of the kind the subscription lists.</summary>
    public static string Node(string title, string host) =>
        $"vless://{Guid.NewGuid()}@{host}:443?type=tcp&security=reality&sni=cdn.example&pbk=key#{Uri.EscapeDataString(title)}";
}
