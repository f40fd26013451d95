using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;

namespace FensaRio.Windows;

/// <summary>The program's one screen: account, servers, routing rules and the connection.</summary>
public partial class MainWindow : Window
{
    private const string AutomaticTitle = "Автоматически";

    /// <summary>
    /// Loaded while the window is constructed, so --self-check also renders with the saved choices.
    /// </summary>
    private readonly Preferences preferences = Preferences.Load();
    private readonly AccountClient client = new();
    private readonly TunnelOperations tunnel = new();
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Read once, so a change to the system animation setting applies from the next start.
    /// </summary>
    private readonly bool motion = SystemParameters.ClientAreaAnimation;
    private TrayIcon? tray;
    private List<VpnNode> nodes = [];
    /// <summary>
    /// signingIn and connecting drop repeat clicks while an await is pending. filling mutes
    /// OnServerChanged while SetNodes rebuilds the list.
    /// </summary>
    private bool shown, exiting, signingIn, connecting, filling;

    public MainWindow()
    {
        InitializeComponent();
        if (!motion) ButtonShape.SetMotionEnabled(this, false);
        // One handler for every button in the window.
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, _) =>
        {
            // handledEventsToo makes the tone play even when a button's own handler marks the
            // click handled. The setting is read on every click, so SoundBox applies at once.
            if (preferences.SoundFeedback) ClickTone.Play();
        }), handledEventsToo: true);
        SoundBox.IsChecked = preferences.SoundFeedback;
        StageHost.Child = Still();
        // Fills the server box with the automatic entry and any saved choice before a list is
        // fetched.
        SetNodes([]);
        ShowRules();
    }

    /// <summary>Network work and the tray start here, once, so that --self-check can render the window without them.</summary>
    protected override async void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        // ContentRendered can be raised again after later renders. The flag limits the tray and
        // the startup work to the first one.
        if (shown) return;
        shown = true;
        tray = new TrayIcon(RestoreFromTray, Exit);
        // LoopingBackground has already stopped itself when it reports a failure.
        Backdrop.PlaybackFailed += () => Backdrop.Visibility = Visibility.Collapsed;
        // Resolved from the executable's folder, not from the working directory.
        Backdrop.Open(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "background.mp4")));
        if (preferences.ProtectedSubscription is { } stored)
        {
            try
            {
                // A stored link is fetched again at every start. If that fails, the server list
                // stays empty and only the status text changes.
                SetNodes(await client.Import(AccountClient.RestoreLink(stored), lifetime.Token));
                ShowLinkDetails();
            }
            catch (Exception error) when (Expected(error))
            {
                ShowError(error);
            }
        }
        // Runs after the import, whether or not it failed.
        await OfferUpdate();
    }

    public void RestoreFromTray()
    {
        Show();
        // Show alone would leave a minimized window minimized.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>The title bar's close hides a shown window to the tray; the program keeps running.</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        // A window that is already hidden, such as the one --self-check never shows, really
        // closes.
        if (!exiting && IsVisible)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    private void Exit()
    {
        // Set first so that the window's closing during Shutdown is not turned into a hide.
        exiting = true;
        // Cancelled before the client and tunnel are disposed, so pending awaits end with
        // cancellation rather than carrying on.
        lifetime.Cancel();
        tunnel.Dispose();
        client.Dispose();
        tray?.Dispose();
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Exceptions outside this list are not caught by the handlers that filter on it.
    /// </summary>
    private static bool Expected(Exception error) => error is InvalidOperationException or InvalidDataException
        or HttpRequestException or OperationCanceledException or JsonException or CryptographicException or FormatException or Win32Exception
        or IOException or UnauthorizedAccessException;

    /// <summary>
    /// HttpClient reports its timeout as TaskCanceledException, a subtype of
    /// OperationCanceledException, so a timeout gets this message too.
    /// </summary>
    private void ShowError(Exception error) => StatusText.Text = error is OperationCanceledException
        ? "Сервер не ответил вовремя. Попробуй ещё раз."
        : error.Message;

    private async Task OfferUpdate()
    {
        ReleaseInfo? release;
        try
        {
            release = await Updates.Check(null, lifetime.Token);
        }
        catch
        {
            // The check runs unasked; its failure stays silent.
            return;
        }
        // Nothing is downloaded when there is no release or the answer is anything but Yes.
        if (release is null || MessageBox.Show(this, $"Установить версию {release.Version}?", "FensaRio VPN",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            StatusText.Text = "Загрузка обновления…";
            ((App)Application.Current).PendingSetup = await Updates.Stage(release, null, lifetime.Token);
            Exit();
        }
        catch (Exception error) when (Expected(error))
        {
            ShowError(error);
        }
    }

    private void OnSoundChanged(object sender, RoutedEventArgs e)
    {
        preferences.SoundFeedback = SoundBox.IsChecked == true;
        preferences.Save();
    }

    // Account

    private async void OnTelegram(object sender, RoutedEventArgs e)
    {
        if (signingIn) return;
        signingIn = true;
        try
        {
            // The flag is saved, so the notice appears once per preferences file, not once per
            // run.
            if (!preferences.TelegramWelcomeAcknowledged)
            {
                MessageBox.Show(this, "Вход подтверждается в Telegram-боте FensaRio: открой бота и нажми «Подтвердить».",
                    "FensaRio VPN", MessageBoxButton.OK, MessageBoxImage.Information);
                preferences.TelegramWelcomeAcknowledged = true;
                preferences.Save();
            }
            var attempt = await client.Start(lifetime.Token);
            // UseShellExecute is needed for a URL to open in the default browser. The returned
            // Process is null when none is started, and is only disposed.
            Process.Start(new ProcessStartInfo(attempt.BotUrl) { UseShellExecute = true })?.Dispose();
            StatusText.Text = "Подтверди вход в Telegram-боте FensaRio…";
            LoginStatus status;
            do
            {
                // The wait comes before each check, so the first check happens two seconds after
                // the bot is opened.
                await Task.Delay(TimeSpan.FromSeconds(2), lifetime.Token);
                status = await client.Check(attempt.Id, lifetime.Token);
            } while (status.Status == "pending");
            // Every status except "confirmed" counts as a failed sign-in.
            if (status.Status != "confirmed")
            {
                StatusText.Text = "Вход не подтверждён. Попробуй ещё раз.";
                return;
            }
            var account = await client.Profile(lifetime.Token);
            var subscription = account.Subscription;
            // An inactive subscription is shown as inactive even when it is also lifetime.
            AccountText.Text = $"@{account.User.Username} · подписка "
                + (!subscription.Active ? "неактивна" : subscription.Lifetime ? "бессрочная" : $"активна до {Date(subscription.ExpiresAt)}");
            StatusText.Text = "Вход выполнен.";
            SetNodes(await client.Nodes(subscription, lifetime.Token));
        }
        catch (Exception error) when (Expected(error))
        {
            ShowError(error);
        }
        finally
        {
            // Reset on every way out, whether the error was caught or not.
            signingIn = false;
        }
    }

    private async void OnSignOut(object sender, RoutedEventArgs e)
    {
        // The tunnel goes down before the server is asked. The local state below is cleared even
        // when that request fails.
        Disconnect();
        try
        {
            await client.SignOut(lifetime.Token);
        }
        catch (Exception error) when (Expected(error))
        {
            ShowError(error);
        }
        AccountText.Text = "Вход не выполнен";
        LinkText.Text = "";
        preferences.ProtectedSubscription = null;
        preferences.Save();
        SetNodes([]);
    }

    private async void OnAddLink(object sender, RoutedEventArgs e)
    {
        try
        {
            // Throws InvalidOperationException for a link outside the accepted form, before any
            // request is made.
            var link = AccountClient.ValidateSubscription(LinkBox.Text);
            SetNodes(await client.Import(link, lifetime.Token));
            // Saved only after the import succeeded, so a link that fails is never stored.
            preferences.ProtectedSubscription = AccountClient.ProtectLink(link);
            preferences.Save();
            ShowLinkDetails();
            LinkBox.Clear();
            StatusText.Text = "Подписка добавлена.";
        }
        catch (Exception error) when (Expected(error))
        {
            ShowError(error);
        }
    }

    /// <summary>
    /// LinkDetails is null when the server sent no usable profile, and the line is then emptied.
    /// </summary>
    private void ShowLinkDetails() => LinkText.Text = client.LinkDetails is { } profile
        ? $"@{profile.Username} · устройств {profile.Used} из {profile.Slots} · "
          + (profile.Lifetime ? "бессрочно" : $"до {Date(profile.Expires)}")
        : "";

    /// <summary>
    /// Shown in the viewer's local time, as day.month.year.
    /// </summary>
    private static string Date(long unixSeconds) => DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime.ToString("dd.MM.yyyy");

    // Servers

    private void SetNodes(List<VpnNode> list)
    {
        nodes = list;
        // Clearing and refilling raise SelectionChanged. Without the flag, each of those would
        // save and reconnect.
        filling = true;
        ServerBox.Items.Clear();
        ServerBox.Items.Add(AutomaticTitle);
        foreach (var node in nodes) ServerBox.Items.Add(node.Title);
        // A saved choice stays shown even while its server is not listed.
        if (!preferences.AutomaticServer && preferences.PreferredServerName is { } name && !ServerBox.Items.Contains(name))
            ServerBox.Items.Add(name);
        // With automatic off and no saved name, nothing is selected.
        ServerBox.SelectedItem = preferences.AutomaticServer ? AutomaticTitle : preferences.PreferredServerName;
        filling = false;
    }

    private async void OnServerChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedItem is null while the box is empty.
        if (filling || ServerBox.SelectedItem is not string title) return;
        preferences.AutomaticServer = title == AutomaticTitle;
        // The old name is kept when automatic is picked, so it comes back when automatic is turned
        // off.
        if (!preferences.AutomaticServer) preferences.PreferredServerName = title;
        preferences.Save();
        await Reconnect();
    }

    // Routing rules

    private void ShowRules()
    {
        AllButMode.IsChecked = !preferences.VpnOnlySelected;
        OnlyMode.IsChecked = preferences.VpnOnlySelected;
        // The Routing lists depend on VpnOnlySelected, so the rows always show the rules of the
        // current mode.
        Fill(SitesPanel, preferences.RoutingSites, site => site.Domain + (site.IncludeSubdomains ? " (с поддоменами)" : ""),
            site => site.Enabled, (site, enabled) => site with { Enabled = enabled });
        Fill(ProgramsPanel, preferences.RoutingPrograms, rule => rule.Definition?.Title ?? Path.GetFileName(rule.Path),
            rule => rule.Enabled, (rule, enabled) => rule with { Enabled = enabled });
        Fill(FoldersPanel, preferences.RoutingFolders, folder => folder.Path,
            folder => folder.Enabled, (folder, enabled) => folder with { Enabled = enabled });
        PresetsPanel.Children.Clear();
        foreach (var preset in AppPreset.All)
        {
            var toggle = new CheckBox
            {
                Content = preset.Title,
                Margin = new Thickness(0, 2, 12, 2),
                IsChecked = preferences.RoutingPrograms.Any(rule => rule.Enabled && rule.Definition?.Key == preset.Key),
            };
            toggle.Click += (_, _) =>
            {
                // All rules for the preset are replaced by one. The list therefore holds at most
                // one per preset, and unchecking leaves a disabled rule rather than none.
                preferences.RoutingPrograms.RemoveAll(rule => rule.Definition?.Key == preset.Key);
                preferences.RoutingPrograms.Add(new AppRule("", toggle.IsChecked == true, preset.Key));
                RulesChanged();
            };
            PresetsPanel.Children.Add(toggle);
        }
    }

    /// <summary>One row a rule: a check box for Enabled and a button that removes the rule.</summary>
    private void Fill<T>(Panel panel, List<T> rules, Func<T, string> text, Func<T, bool> enabled, Func<T, bool, T> toggled)
    {
        panel.Children.Clear();
        foreach (var rule in rules)
        {
            var check = new CheckBox { Content = text(rule), IsChecked = enabled(rule), VerticalAlignment = VerticalAlignment.Center };
            check.Click += (_, _) =>
            {
                // The captured rule is the value the row was built with. IndexOf finds it by value
                // equality, which holds because RulesChanged rebuilds the rows after every change.
                rules[rules.IndexOf(rule)] = toggled(rule, check.IsChecked == true);
                RulesChanged();
            };
            var remove = new Button { Content = "✕", Padding = new Thickness(8, 2, 8, 2), ToolTip = "Убрать" };
            remove.Click += (_, _) =>
            {
                // Removes the first rule equal to it.
                rules.Remove(rule);
                RulesChanged();
            };
            var row = new DockPanel();
            // DockPanel's last child fills the remaining space. The docked button is added first
            // so the check box takes the rest.
            DockPanel.SetDock(remove, Dock.Right);
            row.Children.Add(remove);
            row.Children.Add(check);
            panel.Children.Add(row);
        }
    }

    private async void RulesChanged()
    {
        // Saved before the redraw and the reconnect, so a failed connect still keeps the change.
        preferences.Save();
        ShowRules();
        await Reconnect();
    }

    private void OnModeChanged(object sender, RoutedEventArgs e)
    {
        // Switching mode changes which lists the Routing properties return, and RulesChanged
        // redraws them.
        preferences.VpnOnlySelected = OnlyMode.IsChecked == true;
        RulesChanged();
    }

    private void OnAddSite(object sender, RoutedEventArgs e)
    {
        string domain;
        try
        {
            domain = Preferences.DomainFrom(SiteBox.Text);
        }
        catch (InvalidOperationException error)
        {
            StatusText.Text = error.Message;
            return;
        }
        // A domain already listed, in any letter case, is not added again, and its subdomain flag
        // stays as it was. The box is still cleared.
        if (!preferences.RoutingSites.Any(site => site.Domain.Equals(domain, StringComparison.OrdinalIgnoreCase)))
            preferences.RoutingSites.Add(new SiteRule(domain, SubdomainsBox.IsChecked == true));
        SiteBox.Clear();
        RulesChanged();
    }

    private void OnAddProgram(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Программы (*.exe)|*.exe" };
        if (dialog.ShowDialog(this) != true) return;
        // No duplicate check here, unlike sites.
        preferences.RoutingPrograms.Add(new AppRule(dialog.FileName));
        RulesChanged();
    }

    private void OnAddFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog();
        if (dialog.ShowDialog(this) != true) return;
        preferences.RoutingFolders.Add(new FolderRule(dialog.FolderName));
        RulesChanged();
    }

    // Connection

    private async void OnConnect(object sender, RoutedEventArgs e)
    {
        if (tunnel.Connected) Disconnect();
        else await Connect();
    }

    /// <summary>Connects again so that a changed server or rule applies.</summary>
    private async Task Reconnect()
    {
        // A disconnected tunnel stays off; only a live one picks up the change.
        if (tunnel.Connected) await Connect();
    }

    private async Task Connect()
    {
        // A reconnect requested while a connect is running is dropped.
        if (connecting) return;
        // False when the current mode has no enabled rule.
        if (!preferences.UsesTunnel)
        {
            // A reconnect after the rules changed must not leave the old rules running.
            Disconnect();
            StatusText.Text = "Для VPN ничего не выбрано: включи хотя бы одно правило.";
            return;
        }
        connecting = true;
        ConnectButton.IsEnabled = false;
        // Both stages get this start, so the landed stage continues the flight's timing.
        var started = Stopwatch.GetTimestamp();
        StageHost.Child = new LaunchStage(motion, false, started, 0);
        StatusText.Text = "Подключение…";
        try
        {
            var node = await tunnel.Connect(nodes, preferences, lifetime.Token);
            StageHost.Child = new LaunchStage(motion, true, started, Stopwatch.GetTimestamp());
            StatusText.Text = $"Подключено: {node.Title}";
        }
        catch (Exception error) when (Expected(error))
        {
            StageHost.Child = Still();
            ShowError(error);
        }
        finally
        {
            connecting = false;
            ConnectButton.IsEnabled = true;
            // The label follows the tunnel's real state, whether the attempt succeeded or not.
            ConnectButton.Content = tunnel.Connected ? "Отключить" : "Подключить";
        }
    }

    /// <summary>
    /// No motion and not landed.
    /// </summary>
    private static LaunchStage Still() => new(false, false, 0, 0);

    private void Disconnect()
    {
        // Leaves the status text alone when there is nothing to disconnect.
        if (!tunnel.Connected) return;
        tunnel.Disconnect();
        StageHost.Child = Still();
        StatusText.Text = "Отключено";
        ConnectButton.Content = "Подключить";
    }
}
