namespace FensaRio.Windows;

/// <summary>A site the user whitelists: <see cref="IncludeSubdomains"/> also
/// covers its subdomains. <see cref="Enabled"/> is a per-rule switch.</summary>
internal sealed record SiteRule(string Domain, bool IncludeSubdomains, bool Enabled = true);
