/*
 * Shows the application icon in the notification area with a context menu. The menu is rebuilt
 * from a fresh TrayState each time it opens, using TrayMenu.Build and the supplied actions. Fill
 * turns the toolkit-neutral TrayEntry tree into menu items, and double-clicking the icon raises
 * OpenRequested.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace VelleNix.App;

/// <summary>
/// Иконка в области уведомлений с контекстным меню.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon icon;
    private readonly Icon appIcon;
    public event EventHandler? OpenRequested;

    /// <summary>
    /// state is called on every menu opening, so it must return the current snapshot.
    /// </summary>
    public TrayIcon(Func<TrayState> state, ITrayActions actions)
    {
        appIcon = LoadIcon();
        icon = new NotifyIcon { Icon = appIcon, Text = "VelleNix", Visible = true };
        var menu = new ContextMenuStrip { ShowImageMargin = false };
        // Меню пересобирается при каждом открытии по свежему состоянию. An empty menu's Opening
        // arrives cancelled, so the cancel is cleared once the items are in.
        menu.Opening += (_, e) =>
        {
            Fill(menu.Items, TrayMenu.Build(state(), actions));
            e.Cancel = menu.Items.Count == 0;
        };
        icon.ContextMenuStrip = menu;
        icon.DoubleClick += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);
    }

    private static void Fill(ToolStripItemCollection target, IReadOnlyList<TrayEntry> entries)
    {
        target.Clear();
        foreach (var entry in entries)
        {
            if (entry.Separator)
            {
                target.Add(new ToolStripSeparator());
                continue;
            }

            var item = new ToolStripMenuItem(entry.Text) { Enabled = entry.Enabled, Checked = entry.Checked };
            // An entry with children becomes a submenu, and its own Invoke is then not wired.
            if (entry.Children is { } children) Fill(item.DropDownItems, children);
            else if (entry.Invoke is { } invoke) item.Click += (_, _) => invoke();
            target.Add(item);
        }
    }

    public void Update(string text)
    {
        // Text longer than 63 characters is cut off at 63.
        if (icon.Text != text) icon.Text = text.Length > 63 ? text[..63] : text;
    }

    /// <summary>
    /// The balloon is requested for 4000 ms.
    /// </summary>
    public void ShowHint(string title, string message) => icon.ShowBalloonTip(4000, title, message, ToolTipIcon.Info);

    public void Dispose()
    {
        // The icon is hidden before disposal so that it leaves the notification area.
        icon.Visible = false;
        icon.Dispose();
        appIcon.Dispose();
    }

    private static Icon LoadIcon()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Single throws unless the assembly embeds exactly one .ico resource.
        var name = assembly.GetManifestResourceNames().Single(n => n.EndsWith(".ico", StringComparison.OrdinalIgnoreCase));
        using var stream = assembly.GetManifestResourceStream(name)!;
        return new Icon(stream);
    }
}
