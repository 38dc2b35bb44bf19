/*
 * Shows the tabs in one window across the top half of the work area and routes shortcut actions to
 * them. Selecting a tab puts its host into the presenter, attaches the terminal and focuses it,
 * and closing a tab disposes it and selects a neighbour. Option changes are saved at once, then
 * applied to every tab and to the window's alpha through the native layered style.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace Terminal.App;

/// <summary>The dropdown window: a tab strip over the selected tab's terminal.</summary>
public partial class MainWindow : Window
{
    private readonly TerminalOptions options;

    public MainWindow(TerminalOptions options)
    {
        this.options = options;
        InitializeComponent();
        var area = SystemParameters.WorkArea;
        (Left, Top, Width, Height) = (area.Left, area.Top, area.Width, area.Height / 2);
        Localization.Bind(NewAdministratorTabItem, HeaderedItemsControl.HeaderProperty, "New Administrator tab");
        Localization.Bind(RenameItem, HeaderedItemsControl.HeaderProperty, "Rename");
        Localization.Bind(CloseItem, HeaderedItemsControl.HeaderProperty, "Close");
        SourceInitialized += (_, _) => ApplyOpacity();
        SizeChanged += (_, _) => Selected?.RefreshLayout();
        // Showing the window with no tabs opens one, and later shows only refit the selected
        // terminal.
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible) return;
            if (Tabs.Count == 0) RunShortcut("NewTab");
            else Selected?.RefreshLayout();
        };
    }

    public bool IsDropdown => true;
    public ObservableCollection<TerminalTab> Tabs { get; } = [];
    internal TrayIcon? Tray { get; set; }
    private TerminalTab? Selected => TabList.SelectedItem as TerminalTab;

    public void Toggle()
    {
        if (IsVisible) Hide();
        else { Show(); Activate(); }
    }

    public void NotifyWindows(string title, string message, bool pinned) => Tray?.Notify(title, message);

    public void CloseCompletedTab(TerminalTab tab)
    {
        if (options.CloseTabOnExit) CloseTab(tab);
    }

    private void CloseTab(TerminalTab tab)
    {
        var index = Tabs.IndexOf(tab);
        Tabs.Remove(tab);
        tab.Dispose();
        // Removing the selected tab leaves no selection, so the tab now at its index is chosen, or
        // else the new last one: closing index 2 of three selects index 1.
        if (Selected is null && Tabs.Count > 0) TabList.SelectedIndex = Math.Min(index, Tabs.Count - 1);
    }

    private async void ShowSelectedTab(object sender, SelectionChangedEventArgs e)
    {
        if (Selected is not { } tab) { HostPresenter.Content = null; return; }
        HostPresenter.Content = tab.Host;
        // The terminal is attached before it is focused and laid out; a null selection clears the
        // presenter instead.
        await tab.AttachAsync(tab.Host);
        tab.View?.Focus();
        tab.ClearAttention();
        tab.RefreshLayout();
    }

    public void NavigateTab(int direction, bool move)
    {
        if (Selected is not { } tab) return;
        // Adding Count keeps a step of -1 from index 0 non-negative: with three tabs, (0 - 1 + 3)
        // % 3 = 2 wraps to the last tab.
        var index = (Tabs.IndexOf(tab) + direction + Tabs.Count) % Tabs.Count;
        // Moving shifts the tab itself to the new index before that index is selected.
        if (move) Tabs.Move(Tabs.IndexOf(tab), index);
        TabList.SelectedIndex = index;
    }

    private void Run(object sender, RoutedEventArgs e) => RunShortcut((string)((FrameworkElement)sender).Tag);

    public void RunShortcut(string? action)
    {
        switch (action)
        {
            case "NewTab" or "NewAdministratorTab":
                var tab = new TerminalTab(TerminalProfile.PowerShell, action == "NewAdministratorTab");
                tab.ApplyAppearance(options);
                Tabs.Add(tab);
                TabList.SelectedItem = tab;
                break;
            case "CloseTab" when Selected is { } selected: CloseTab(selected); break;
            case "RenameTab" when Selected is { } selected:
                // A cancelled input box returns an empty string, which is passed to Rename as it
                // stands.
                selected.Rename(Microsoft.VisualBasic.Interaction.InputBox(Localization.Get("Tab title:"), Localization.Get("Rename"), selected.Title));
                break;
            case "Hide": Hide(); break;
            case "Options": ShowOptions(); break;
        }
    }

    public void ShowOptions()
    {
        using var form = new Forms.Form { Text = Localization.Get("Options"), Width = 500, Height = 600, TopMost = true, StartPosition = Forms.FormStartPosition.CenterScreen };
        form.Controls.Add(new Forms.PropertyGrid { Dock = Forms.DockStyle.Fill, SelectedObject = options });
        // The property grid edits the options object directly, so whatever it changed is saved and
        // applied after the dialog closes, however it was closed.
        form.ShowDialog();
        options.Save();
        Localization.Current.LanguageCode = options.Language;
        ApplyOptions();
    }

    public void ChangeBackgroundOpacity(double steps)
    {
        // Each step is five percent, rounded and kept within 20 to 100: at 95 one step gives 100,
        // and at 22 a step of -1 gives 20.
        options.BackgroundOpacity = Math.Clamp(options.BackgroundOpacity + (int)Math.Round(steps * 5), 20, 100);
        options.Save();
        ApplyOptions();
    }

    private void ApplyOptions()
    {
        foreach (var tab in Tabs) tab.ApplyAppearance(options);
        ApplyOpacity();
    }

    // WebView2 is a child window, which a WPF window with AllowsTransparency does not show, so the
    // opacity is the layered window's alpha.
    private void ApplyOpacity()
    {
        var handle = new WindowInteropHelper(this).EnsureHandle();
        SetWindowLong(handle, -20, GetWindowLong(handle, -20) | 0x80000); // GWL_EXSTYLE, WS_EX_LAYERED
        // Alpha scales the percentage to a byte with integer division: 50 gives 50 * 255 / 100 =
        // 127.
        SetLayeredWindowAttributes(handle, 0, (byte)(options.BackgroundOpacity * 255 / 100), 2); // LWA_ALPHA
    }

    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr window, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr window, int index, int value);
    [DllImport("user32.dll")] private static extern bool SetLayeredWindowAttributes(IntPtr window, uint key, byte alpha, uint flags);
}
