/*
 * Feeds Updates a Portal that serves release metadata, then checks that only a newer version is
 * offered and that Verify rejects each kind of broken field.
 */
using System.Text.Json;
using static FensaRio.Windows.Tests.Portal;

namespace FensaRio.Windows.Tests;

public class UpdatesTests
{
    /// <summary>
    /// A valid release has an https URL, a positive size and a 64-character hex digest.
    /// </summary>
    private static readonly ReleaseInfo Release = new("1.2.3", "https://portal.example/downloads/windows/FensaRioSetup.exe", 1000, new string('0', 64));

    [Fact]
    public async Task CheckOffersOnlyANewerRelease()
    {
        async Task<ReleaseInfo?> Check(string version)
        {
            using var portal = new Portal(request => request.RequestUri!.AbsolutePath == "/downloads/windows/release.json"
                ? Json(JsonSerializer.Serialize(Release with { Version = version }, Updates.Json))
                : Missing());
            return await Updates.Check(portal, default);
        }

        Assert.Equal("99.0", (await Check("99.0"))?.Version);
        // A release whose version equals the running assembly's version is not offered.
        Assert.Null(await Check(typeof(Updates).Assembly.GetName().Version!.ToString()));
    }

    [Fact]
    public void VerifyRejectsBrokenMetadata()
    {
        Updates.Verify(Release);
        // Each variant breaks one rule: null, a version that is not a number, an http URL, zero
        // size, 64 uppercase characters, or a 63-character digest.
        foreach (var broken in new[] { null, Release with { Version = "next" }, Release with { Url = "http://portal.example/setup.exe" },
                     Release with { Size = 0 }, Release with { Sha256 = new string('A', 64) }, Release with { Sha256 = new string('0', 63) } })
            Assert.Throws<InvalidDataException>(() => Updates.Verify(broken));
    }
}
