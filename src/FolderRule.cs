namespace FensaRio.Windows;

/// <summary>A folder the user whitelists; <see cref="Enabled"/> is a per-rule switch.</summary>
internal sealed record FolderRule(string Path, bool Enabled = true);
