using System.Net.Http;
using FensaRio.Core;

namespace FensaRio.Windows;

/// <summary>
/// Both derive from InvalidOperationException, so existing handlers for that type also catch them.
/// </summary>
internal sealed class NodeUnavailableException(string message) : InvalidOperationException(message);
internal sealed class TunnelProbeException(string message) : InvalidOperationException(message);
