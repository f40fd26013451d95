namespace FensaRio.Windows.Tests;
public class Smoke { [Fact] public void Works() => Assert.Equal("vk.com", Preferences.DomainFrom("https://VK.com./x")); }
