using Forms = System.Windows.Forms;

namespace TeamTunnel.Desktop;

/// <summary>The notification-area icon: double-click or "打开" restores, "退出" exits.</summary>
internal sealed class TrayController : IDisposable
{
    // NotifyIcon refuses longer tooltip text.
    private const int MaximumTextLength = 63;
    private readonly Forms.NotifyIcon _icon;
    private readonly Forms.ContextMenuStrip _menu = new();

    internal TrayController(Action restore, Action exit)
    {
        _menu.Items.Add("打开 TeamTunnel", null, (_, _) => restore());
        _menu.Items.Add("退出", null, (_, _) => exit());
        _icon = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "TeamTunnel",
            ContextMenuStrip = _menu,
            Visible = true
        };
        _icon.DoubleClick += (_, _) => restore();
    }

    /// <summary>
    /// Anything over 63 characters is cut to its first 63; shorter text is set unchanged.
    /// </summary>
    internal void SetStatus(string status) =>
        _icon.Text = status.Length <= MaximumTextLength ? status : status[..MaximumTextLength];

    public void Dispose()
    {
        // Hidden before disposal so the icon leaves the notification area right away.
        _icon.Visible = false;
        _icon.Dispose();
        // The menu is released only after the icon that refers to it.
        _menu.Dispose();
    }
}
