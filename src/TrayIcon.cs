/*
 * Shows a notification-area icon whose double-click and Show/Hide, Options and Exit menu items
 * call the callbacks passed in. The menu is relabelled whenever the language changes, and Notify
 * shows a five-second balloon tip.
 */
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace Terminal.App;

internal sealed class TrayIcon : IDisposable
{
    private readonly Forms.NotifyIcon icon;
    private readonly Drawing.Icon image;
    private readonly Forms.ContextMenuStrip menu = new();
    public TrayIcon(Action toggle, Action options, Action exit)
    {
        using var resource = System.Windows.Application.GetResourceStream(new("pack://application:,,,/TildeDock;component/Assets/terminal.ico"))!.Stream;
        // Loaded at the small system icon size and cloned, so the stream and the loaded icon can
        // be released here while the clone lives until Dispose.
        using var loaded = new Drawing.Icon(resource, Forms.SystemInformation.SmallIconSize);
        image = (Drawing.Icon)loaded.Clone();
        menu.Items.Add("Show/Hide", null, (_, _) => toggle());
        menu.Items.Add("Options", null, (_, _) => options());
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => exit());
        icon = new() { Text = "TildeDock", Icon = image, ContextMenuStrip = menu, Visible = true };
        icon.DoubleClick += (_, _) => toggle();
        Localization.Current.Changed += LanguageChanged;
        // Run once at once so the labels start in the current language.
        LanguageChanged(this, EventArgs.Empty);
    }

    private void LanguageChanged(object? sender, EventArgs e)
    {
        menu.Items[0].Text = Localization.Get("Show/Hide");
        menu.Items[1].Text = Localization.Get("Options");
        // Index 3, because index 2 is the separator; reordering the menu means updating these
        // indices.
        menu.Items[3].Text = Localization.Get("Exit");
    }

    /// <summary>
    /// Unhooks the language handler, then hides the icon before disposing it so it leaves the
    /// notification area.
    /// </summary>
    public void Dispose() { Localization.Current.Changed -= LanguageChanged; icon.Visible = false; icon.Dispose(); menu.Dispose(); image.Dispose(); }
    public void Notify(string title, string message) => icon.ShowBalloonTip(5000, title, message, Forms.ToolTipIcon.Info);
}
