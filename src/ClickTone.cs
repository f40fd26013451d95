using System.IO;
using System.Media;
using System.Windows;

namespace FensaRio.Windows;

/// <summary>
/// The shared button sound: one player, loaded on first press from
/// Assets/click.wav.
/// </summary>
internal static class ClickTone
{
    /// <summary>
    /// Lazy, so the resource is opened only on the first press and every later press reuses the
    /// same player.
    /// </summary>
    private static readonly Lazy<SoundPlayer> Player = new(() =>
    {
        var stream = Application
            .GetResourceStream(new Uri("pack://application:,,,/Assets/click.wav"))!
            .Stream;
        return new SoundPlayer(stream);
    });

    /// <summary>
    /// Swallows only player and stream failures; any other exception still reaches the caller.
    /// </summary>
    public static void Play()
    {
        try
        {
            Player.Value.Play();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException
                                          or TimeoutException)
        {
            // A click must never be turned into an error.
        }
    }
}
