/*
 * Puts the app icon in the notification area with a two-item menu that calls the restore or exit
 * callback; a left click also calls restore, and Dispose releases the notify icon, menu and icon.
 */
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using Application = System.Windows.Application;
using NotifyIcon = System.Windows.Forms.NotifyIcon;

namespace FensaRio.Windows;

internal sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon notifyIcon;
    private readonly ContextMenuStrip menu;
    private readonly Icon icon;

    public TrayIcon(Action restore, Action exit)
    {
        using var stream = Application.GetResourceStream(new Uri("Assets/FensaRio.ico", UriKind.Relative))!.Stream;
        using var loaded = new Icon(stream);
        // A clone is kept because the loaded icon and its resource stream are disposed when the
        // constructor ends.
        icon = (Icon)loaded.Clone();
        menu = new ContextMenuStrip();
        menu.Items.Add("Открыть FensaRio VPN", null, (_, _) => restore());
        menu.Items.Add("Выход", null, (_, _) => exit());
        notifyIcon = new NotifyIcon { Icon = icon, Text = "FensaRio VPN", ContextMenuStrip = menu, Visible = true };
        notifyIcon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) restore(); };
    }

    public void Dispose()
    {
        notifyIcon.Dispose();
        menu.Dispose();
        icon.Dispose();
    }
}
