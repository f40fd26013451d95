/*
 * Loops one video without a visible seam by keeping two muted MediaElements on the same source and
 * cross-fading from one to the other near the end of each pass. Open loads both decks. The current
 * deck fades in while the spare pauses at zero. A 33 ms timer watches how much time the current
 * deck has left, starts the spare a little early, then fades it in on top. When the fade completes
 * the decks swap roles, so the old current becomes the paused spare for the next loop.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace FensaRio.Windows;

/// <summary>Two media decks cross-fade at the end of each loop.</summary>
public sealed class LoopingBackground : Grid
{
    /// <summary>
    /// Polls about 30 times a second at Background priority; it only decides when to prime and when
    /// to blend.
    /// </summary>
    private readonly DispatcherTimer timer = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(33) };
    private Deck? current, next;
    /// <summary>
    /// True while a cross-fade is running; it blocks a second blend and makes MediaEnded on the
    /// current deck do nothing.
    /// </summary>
    private bool blending;
    internal event Action? PlaybackFailed;
    /// <summary>
    /// Counts finished cross-fades, not MediaEnded restarts; Stop resets it to zero.
    /// </summary>
    internal int CompletedLoops { get; private set; }
    public LoopingBackground()
    {
        IsHitTestVisible = false; ClipToBounds = true;
        timer.Tick += (_, _) => CheckBoundary();
    }

    internal void Open(Uri source)
    {
        // Reopening tears down any earlier pair first, so at most two decks live in the grid.
        Stop();
        current = AddDeck();
        next = AddDeck();
        // Keep both presentation pipelines alive.
        // Only the visible deck fades within that pair.
        current.Player.Source = source;
        // Both decks start playing so each one opens its media; MediaOpened then pauses the spare
        // at zero and leaves it invisible.
        next.Player.Source = source;
        current.Player.Play();
        next.Player.Play();
        timer.Start();
    }

    internal void Stop()
    {
        timer.Stop();
        var old = current;
        var incoming = next;
        current = next = null;
        blending = false;
        CompletedLoops = 0;
        // The previous pair is collected before the fields are cleared, so late events from these
        // decks fail the identity checks in AddDeck.
        foreach (var deck in new[] { old, incoming })
        {
            if (deck is null) continue;
            // Removes any running opacity animation before the player is closed.
            deck.Player.BeginAnimation(UIElement.OpacityProperty, null);
            deck.Player.Close();
        }
        Children.Clear();
    }

    private Deck AddDeck()
    {
        var deck = new Deck();
        var player = deck.Player;
        player.MediaOpened += (_, _) =>
        {
            // Events from decks that Stop has already discarded are ignored here.
            if (deck != current && deck != next) return;
            deck.Ready = true;
            if (deck == current) FadeIn(player, .22);
            else
            {
                player.Pause();
                player.Position = TimeSpan.Zero;
            }
        };
        player.MediaEnded += (_, _) =>
        {
            // Usually CheckBoundary has already begun the blend. This branch covers clips that end
            // before that happens: a quick 0.18 s fade if the spare is ready, otherwise a rewind
            // of the current deck.
            if (deck != current || blending) return;
            if (next is { Ready: true }) Blend(next, .18);
            else { player.Position = TimeSpan.Zero; player.Play(); }
        };
        player.MediaFailed += (_, _) =>
        {
            // If the spare fails it can no longer be blended in. Only a failure of the current
            // deck tears everything down and raises PlaybackFailed.
            if (deck == next)
            {
                next.Ready = false;
                next.Primed = false;
                if (blending) AbortBlend(next);
            }
            if (deck != current) return;
            Stop();
            PlaybackFailed?.Invoke();
        };
        Children.Add(player);
        return deck;
    }

    private void CheckBoundary()
    {
        // Both decks must be ready and the duration known before any timing is computed.
        if (blending || current is not { Ready: true } old || next is not { Ready: true } incoming ||
            !old.Player.NaturalDuration.HasTimeSpan) return;
        var duration = old.Player.NaturalDuration.TimeSpan.TotalSeconds;
        var remaining = duration - old.Player.Position.TotalSeconds;
        // For a 2 s clip the fade takes 0.36 s and priming starts at 0.49 s left; a 10 s clip is
        // capped at 0.72 s, priming at 0.85 s left.
        var transition = Math.Clamp(duration * .18, .1, .72);
        // Starting the spare about 0.13 s early gives its pipeline time to produce frames before
        // it becomes visible.
        if (remaining <= transition + .13 && !incoming.Primed)
        {
            incoming.Primed = true;
            incoming.Player.Play();
        }
        // The fade lasts exactly the time still left, but at least 0.1 s.
        if (remaining <= transition) Blend(incoming, Math.Clamp(remaining, .1, transition));
    }

    private void Blend(Deck incoming, double seconds)
    {
        var outgoing = current;
        // Only the registered spare can come in, and only one blend may run at a time.
        if (outgoing is null || incoming != next || blending) return;
        blending = true;
        if (!incoming.Primed) incoming.Player.Play();
        // Putting the incoming deck on top means only its opacity has to move; the outgoing deck
        // stays fully visible underneath.
        Panel.SetZIndex(incoming.Player, 1);
        Panel.SetZIndex(outgoing.Player, 0);
        var fade = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(seconds))
        {
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
        };
        fade.Completed += (_, _) =>
        {
            // Skips the swap if Stop, Open or AbortBlend changed the pair while the fade ran.
            if (!blending || next != incoming || current != outgoing) return;
            incoming.Player.Opacity = 1;
            // The fade holds its end value, so the base opacity is set to 1 first and the
            // animation is then removed without a flicker.
            incoming.Player.BeginAnimation(UIElement.OpacityProperty, null);
            outgoing.Player.BeginAnimation(UIElement.OpacityProperty, null);
            outgoing.Player.Opacity = 0;
            outgoing.Player.Pause();
            outgoing.Player.Position = TimeSpan.Zero;
            outgoing.Primed = false;
            current = incoming;
            // The decks swap roles: the rewound, paused outgoing deck becomes the spare for the
            // next loop.
            next = outgoing;
            blending = false;
            CompletedLoops++;
        };
        incoming.Player.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    private void AbortBlend(Deck incoming)
    {
        // Hides the failed spare and leaves the current deck playing underneath.
        blending = false;
        incoming.Player.BeginAnimation(UIElement.OpacityProperty, null);
        incoming.Player.Opacity = 0;
    }

    private static void FadeIn(MediaElement element, double seconds)
    {
        // The base value is set to 1 and FillBehavior.Stop is used, so once the 0-to-1 fade ends,
        // the element stays opaque from its base value.
        element.Opacity = 1;
        element.BeginAnimation(
            UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromSeconds(seconds))
            {
                FillBehavior = FillBehavior.Stop
            });
    }

    private sealed class Deck
    {
        internal bool Ready, Primed;
        /// <summary>
        /// Manual LoadedBehavior lets the code call Play and Pause. Each deck starts muted and
        /// transparent until it is faded in.
        /// </summary>
        internal readonly MediaElement Player = new()
        {
            LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Close,
            Stretch = System.Windows.Media.Stretch.UniformToFill,
            IsMuted = true,
            Volume = 0,
            Opacity = 0,
            IsHitTestVisible = false,
        };
    }
}
