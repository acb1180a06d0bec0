/*
 * Shows a tray icon whose menu reflects the support engine's state and turns menu clicks into
 * events for the owner to handle. The constructor builds the menu, sets the icon and tooltip, and
 * calls RefreshStatus once. Nothing here watches the engine, so the owner must call RefreshStatus
 * after each change. The help entries relaunch directly through ElevationHelper.
 */
#nullable enable
using System;
using System.Drawing;
using System.Windows.Forms;
using App.Formatting;
using SelveVik.Support.Services;

namespace App.Chat;

/// <summary>Always-available tray indicator: a lightweight always-on surface with
/// clear right-click pause, resume and remove actions.</summary>
internal sealed class SupportTrayIcon : IDisposable
{
    private readonly NotifyIcon _tray;
    private readonly SupportEngine _engine;
    private readonly string _org;
    /// <summary>
    /// Kept as fields because RefreshStatus rewrites the status text and swaps which of pause and
    /// resume is visible.
    /// </summary>
    private readonly ToolStripMenuItem _statusItem, _pauseMenu, _resumeMenu;

    /// <summary>
    /// Handlers receive one or four hours from the fixed entries, or null from the open-ended
    /// entry.
    /// </summary>
    public event Action<TimeSpan?>? PauseRequested;     // time-boxed, or until manually resumed
    public event Action? ResumeRequested;
    public event Action? RemoveRequested;
    public event Action? RenameRequested;

    public SupportTrayIcon(SupportEngine engine, string org)
    {
        _engine = engine;
        _org = org;

        var menu = new ContextMenuStrip();

        var title = new ToolStripMenuItem(StringTable.TextEntry177())
        {
            Enabled = false,
            Font = new Font(menu.Font, FontStyle.Bold),
        };
        menu.Items.Add(title);

        _statusItem = new ToolStripMenuItem(StringTable.TextEntry178()) { Enabled = false };
        menu.Items.Add(_statusItem);
        menu.Items.Add(new ToolStripSeparator());

        _pauseMenu = new ToolStripMenuItem(StringTable.TextEntry179());
        _pauseMenu.DropDownItems.Add(StringTable.TextEntry180(), null, (_, _) => PauseRequested?.Invoke(TimeSpan.FromHours(1)));
        _pauseMenu.DropDownItems.Add(StringTable.TextEntry181(), null, (_, _) => PauseRequested?.Invoke(TimeSpan.FromHours(4)));
        _pauseMenu.DropDownItems.Add(StringTable.TextEntry182(), null, (_, _) => PauseRequested?.Invoke(null));
        menu.Items.Add(_pauseMenu);

        // Starts hidden, and RefreshStatus shows it only while the engine is paused, hiding the
        // pause submenu in its place.
        _resumeMenu = new ToolStripMenuItem(StringTable.TextEntry183(), null, (_, _) => ResumeRequested?.Invoke())
        {
            Visible = false,
        };
        menu.Items.Add(_resumeMenu);
        menu.Items.Add(new ToolStripSeparator());

        var help = new ToolStripMenuItem(StringTable.TextEntry184());
        help.DropDownItems.Add(StringTable.TextEntry185(), null, (_, _) => ElevationHelper.Relaunch(true));
        help.DropDownItems.Add(StringTable.TextEntry186(), null, (_, _) => ElevationHelper.Relaunch(false));
        menu.Items.Add(help);

        menu.Items.Add(StringTable.TextEntry187(), null, (_, _) => RenameRequested?.Invoke());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(StringTable.TextEntry188(), null, (_, _) => RemoveRequested?.Invoke());

        Icon? icon = null;
        // Any failure to extract the process icon is swallowed, and the generic application icon
        // is used instead.
        try { icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? StringTable.TextEntry35()); } catch { }

        _tray = new NotifyIcon
        {
            Icon = icon ?? SystemIcons.Application,
            Text = Truncate(StringTable.TextEntry149() + org + StringTable.TextEntry150(), 63),
            ContextMenuStrip = menu,
            Visible = true,
        };
        _tray.MouseClick += OnTrayMouseClick;

        RefreshStatus();
    }

    /// <summary>Opens the tray icon's context menu.</summary>
    public void ShowContextMenu()
    {
        // NotifyIcon offers no public call to open its menu, so a non-public instance method is
        // looked up by name and invoked; if the lookup returns null, nothing happens.
        typeof(NotifyIcon).GetMethod(StringTable.TextEntry189(),
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.Invoke(_tray, null);
    }

    /// <summary>
    /// An active session outranks pause, then pause, then Ready, then a fallback. A non-empty
    /// AgentNotice replaces any of these unless the engine is paused.
    /// </summary>
    public void RefreshStatus()
    {
        string status;
        if (_engine.Phase == Phase.InSession)
        {
            status = (string.IsNullOrWhiteSpace(_engine.TechName) ? StringTable.TextEntry58() : _engine.TechName) + StringTable.TextEntry190();
        }
        else if (_engine.Paused)
        {
            // A null end time means the pause lasts until it is resumed; otherwise the end is
            // shown in local time.
            var until = _engine.PausedUntilUtc;
            status = until is null
                ? StringTable.TextEntry191()
                : StringTable.TextEntry192() + until.Value.ToLocalTime().ToString(StringTable.TextEntry193());
        }
        else if (_engine.Phase == Phase.Ready)
        {
            status = StringTable.TextEntry194() + _org + StringTable.TextEntry195();
        }
        else
        {
            status = StringTable.TextEntry196();
        }

        if (!string.IsNullOrEmpty(_engine.AgentNotice) && !_engine.Paused)
        {
            status = _engine.AgentNotice!;
        }

        _statusItem.Text = Truncate(status, 90);
        // Pause outranks session in the tooltip's state word, unlike the status line above.
        _tray.Text = Truncate(StringTable.TextEntry149() + _org + StringTable.TextEntry197() +
            (_engine.Paused ? StringTable.TextEntry200() : _engine.Phase == Phase.InSession ? StringTable.TextEntry199() : StringTable.TextEntry198()), 63);

        _pauseMenu.Visible = !_engine.Paused;
        _resumeMenu.Visible = _engine.Paused;
    }

    public void ShowBalloon(string title, string text)
    {
        try { _tray.ShowBalloonTip(8000, title, text, ToolTipIcon.Info); } catch { }
    }

    /// <summary>
    /// Longer strings keep their first max-1 characters plus a suffix entry; for example, a
    /// 70-character string with max 63 keeps 62 characters.
    /// </summary>
    private static string Truncate(string s, int max = 63)
    {
        return s.Length > max ? s.Substring(0, max - 1) + StringTable.TextEntry90() : s;
    }

    public void Dispose()
    {
        _tray.Visible = false;
        _tray.Dispose();
    }

    private void OnTrayMouseClick(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            ShowContextMenu();
        }
    }
}
