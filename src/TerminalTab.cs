/*
 * Hosts one shell session in a tab whose screen is a WebView2 page, with JSON messages going both
 * ways. Page messages (ready, input, resize, copy, bell and others) drive the session and the
 * owning window. Session output, appearance settings and layout requests go back to the page.
 * AttachAsync builds the view lazily: it parks the view on the dropdown window's initialization
 * surface until the shared browser environment is ready, then moves it into the caller's host.
 * Ready completes only once the page reports its size and the session starts. Dispose unhooks
 * handlers and tears everything down.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Terminal.App;

public sealed partial class TerminalTab : IDisposable, INotifyPropertyChanged
{
    /// <summary>
    /// Holds the profile name until the session reports a process name after start. It is shown
    /// only when ShowProcessNameInTab is on and no custom title is set.
    /// </summary>
    private string automaticTitle;
    private string? customTitle;
    private string? attentionMessage;
    /// <summary>
    /// Kept beside the message key so AttentionText can format the notice again in whatever
    /// language is current.
    /// </summary>
    private object?[]? attentionArguments;
    private DateTime attentionTime;
    private static Task<CoreWebView2Environment>? environment;
    /// <summary>
    /// Completes after the page sends "ready" and the session has started. It faults on errors and
    /// is cancelled on start cancellation or Dispose.
    /// </summary>
    private readonly TaskCompletionSource ready = new();
    private bool disposed;
    private TerminalOptions appearance;

    /// <summary>
    /// A custom title wins. Otherwise, with profile "PowerShell" and process "pwsh", the tab shows
    /// "pwsh" if ShowProcessNameInTab is set and "PowerShell" if not.
    /// </summary>
    public string Title => customTitle ?? (appearance.ShowProcessNameInTab ? automaticTitle : Profile.Name);
    public bool HasAttention { get; private set; }
    public bool IsAttentionIconVisible => HasAttention && appearance.ShowAttentionIcon;
    /// <summary>
    /// Formatted on every read, so a language change only needs a property notification. Notify
    /// sets the message and arguments together, so the arguments are present whenever the message
    /// is.
    /// </summary>
    public string AttentionText => attentionMessage is null ? ""
        : $"{attentionTime:t} — {Localization.Get(attentionMessage, attentionArguments!)}";
    /// <summary>
    /// Clears only the flag; the last message and time remain, so AttentionText still describes the
    /// last notice.
    /// </summary>
    public void ClearAttention() { HasAttention = false; PropertyChanged?.Invoke(this, new(nameof(HasAttention))); PropertyChanged?.Invoke(this, new(nameof(IsAttentionIconVisible))); }
    private void Notify(string message, params object?[] arguments)
    {
        // Notices raised after disposal, for example by queued dispatcher callbacks, are dropped.
        if (disposed) return;
        HasAttention = true;
        attentionMessage = message;
        attentionArguments = arguments;
        attentionTime = DateTime.Now;
        PropertyChanged?.Invoke(this, new(nameof(HasAttention)));
        PropertyChanged?.Invoke(this, new(nameof(IsAttentionIconVisible)));
        PropertyChanged?.Invoke(this, new(nameof(AttentionText)));
        if (appearance.AttentionSound) System.Media.SystemSounds.Beep.Play();
        // When the tab is hidden or its window lacks focus, the notice is also forwarded to the
        // dropdown window. If there is no dropdown window, only the flag and the sound remain.
        if (!Host.IsVisible || System.Windows.Window.GetWindow(Host)?.IsActive != true)
            System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault(w => w.IsDropdown)?.NotifyWindows(Title, AttentionText, pinned: false);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Blank or whitespace input clears the custom title so the automatic one returns; other input
    /// is trimmed.
    /// </summary>
    public void Rename(string? title) { customTitle = string.IsNullOrWhiteSpace(title) ? null : title.Trim(); PropertyChanged?.Invoke(this, new(nameof(Title))); }
    public ShellSession Session { get; }
    public bool IsAdministrator => Session.IsAdministrator;
    public TerminalProfile Profile { get; }
    public int Columns { get; private set; }
    public int Rows { get; private set; }
    public WebView2? View { get; private set; }
    public ContentControl Host { get; }
    public Task Ready => ready.Task;

    /// <summary>
    /// May run before the view exists. The options are stored and reach the page only after Ready
    /// completes; until then the "ready" handler sends them.
    /// </summary>
    public void ApplyAppearance(TerminalOptions options)
    {
        appearance = options;
        PropertyChanged?.Invoke(this, new(nameof(Title)));
        PropertyChanged?.Invoke(this, new(nameof(IsAttentionIconVisible)));
        // A tab whose session already ended stays open; turning close-on-exit on here closes it.
        if (options.CloseTabOnExit && Session.HasEnded) QueueCompletedTabClose();
        if (disposed is false && View is { } view)
        {
            // Any opacity below 100 needs a transparent view so the window behind can show
            // through. Otherwise the background HTML colour string is parsed.
            view.DefaultBackgroundColor = options.BackgroundOpacity < 100 ? Color.Transparent : ColorTranslator.FromHtml(options.Background);
            if (ready.Task.IsCompletedSuccessfully) SendAppearance();
        }
    }

    /// <summary>
    /// Bundles options, locale, the translated scrollback label and shortcuts into one "appearance"
    /// message. Each shortcut gesture becomes a virtual-key code plus an integer modifier mask.
    /// </summary>
    private void SendAppearance() => View?.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new
    {
        type = "appearance",
        options = appearance,
        locale = Localization.Current.LanguageCode,
        buffer = Localization.Get("Terminal scrollback"),
        shortcuts = appearance.AppShortcuts.Select(pair =>
        {
            var gesture = TerminalShortcut.Parse(pair.Value);
            return new { action = pair.Key, key = System.Windows.Input.KeyInterop.VirtualKeyFromKey(gesture.Key), modifiers = (int)gesture.Modifiers };
        })
    }));

    /// <summary>
    /// Always uses the PowerShell profile; the given title replaces the profile name as the
    /// automatic title.
    /// </summary>
    public TerminalTab(string title) : this(TerminalProfile.PowerShell) => automaticTitle = title;
    public TerminalTab(TerminalProfile profile, bool administrator = false) : this(profile, new ShellSession(profile, administrator)) { }
    /// <summary>
    /// The session events hooked here are removed in Dispose. The language handler goes through the
    /// weak event manager and listens only for LanguageCode changes.
    /// </summary>
    private TerminalTab(TerminalProfile profile, ShellSession session)
    {
        Profile = profile;
        Session = session;
        Host = new ContentControl();
        automaticTitle = profile.Name;
        appearance = new TerminalOptions();
        Session.Exited += ProcessExited;
        Session.Completed += QueueCompletedTabClose;
        PropertyChangedEventManager.AddHandler(Localization.Current, LanguageChanged, nameof(Localization.LanguageCode));
    }
    /// <summary>
    /// Marshalled to the host's dispatcher because Notify touches UI state.
    /// </summary>
    private void ProcessExited(int code) => Host.Dispatcher.BeginInvoke(() => Notify("Process exited (code {0})", code));
    private void QueueCompletedTabClose()
    {
        // The close is queued rather than run inline, and disposal is checked again when it runs,
        // since the tab may be disposed in between. The owner is found by searching each
        // MainWindow's Tabs.
        if (disposed || Host.Dispatcher.HasShutdownStarted) return;
        Host.Dispatcher.BeginInvoke(() =>
        {
            if (!disposed) System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault(w => w.Tabs.Contains(this))?.CloseCompletedTab(this);
        });
    }

    private void LanguageChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Attention text is re-read in the new language. Once the page is running, appearance is
        // sent again because it carries the locale and the translated label.
        if (disposed) return;
        PropertyChanged?.Invoke(this, new(nameof(AttentionText)));
        if (ready.Task.IsCompletedSuccessfully) SendAppearance();
    }

    public void RefreshLayout()
    {
        // Skipped before Ready or while hidden. UpdateLayout settles the host's size before the
        // page is asked to measure again.
        if (disposed ||
            !ready.Task.IsCompletedSuccessfully ||
            !Host.IsVisible)
        {
            return;
        }

        Host.UpdateLayout();
        View?.CoreWebView2?.PostWebMessageAsJson("{\"type\":\"layout\"}");
    }
    public async Task AttachAsync(ContentControl host)
    {
        if (disposed) return;
        // A repeat call only reparents the existing view. While Ready is faulted the view is not
        // moved, which leaves the error label in place.
        if (View is not null)
        {
            if (!ReferenceEquals(View.Parent, host) && !ready.Task.IsFaulted)
            {
                if (View.Parent is ContentControl old) old.Content = null;
                host.Content = View;
            }
            RefreshLayout();
            return;
        }
        // The new view is first placed on the dropdown window's initialization surface, so it sits
        // inside a window while its core initializes.
        var view = View = new WebView2 { DefaultBackgroundColor = appearance.BackgroundOpacity < 100 ? Color.Transparent : ColorTranslator.FromHtml(appearance.Background) };
        var dropdown = System.Windows.Application.Current.Windows.OfType<MainWindow>().First(w => w.IsDropdown);
        var initializationHost = new ContentControl { Content = view };
        dropdown.InitializationSurface.Children.Add(initializationHost);
        dropdown.UpdateLayout();
        try
        {
            // All tabs share one environment and one user-data folder under local application
            // data. The first caller starts creation and later callers await the same task.
            environment ??= CoreWebView2Environment.CreateAsync(null, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TildeDock", "WebView2"), null);
            await view.EnsureCoreWebView2Async(await environment);
            // Dispose may run during either await; stop before configuring a torn-down control.
            if (disposed) return;
            initializationHost.Content = null;
            host.Content = view;
            var core = view.CoreWebView2;
            // Turning off browser menus, dev tools, accelerator keys, zoom and the status bar
            // keeps these browser features out of the terminal page.
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            // Serves the TerminalWeb folder beside the executable under a virtual host. The
            // handlers below then allow navigation only to its index page, block popups and deny
            // every permission request.
            core.SetVirtualHostNameToFolderMapping("terminal.local", Path.Combine(AppContext.BaseDirectory, "TerminalWeb"), CoreWebView2HostResourceAccessKind.DenyCors);
            core.NavigationStarting += (_, e) => e.Cancel = e.Uri != "https://terminal.local/index.html";
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            core.WebMessageReceived += async (_, e) =>
            {
                // Messages from any other source, or that arrive after disposal, are ignored.
                if (disposed || e.Source != "https://terminal.local/index.html") return;
                try
                {
                    using var document = JsonDocument.Parse(e.WebMessageAsJson);
                    var root = document.RootElement;
                    switch (root.GetProperty("type").GetString())
                    {
                        case "ready":
                            // The page's initial grid size is stored and also given to StartAsync.
                            Columns = root.GetProperty("cols").GetInt32(); Rows = root.GetProperty("rows").GetInt32();
                            // Written before StartAsync, which for an administrator session waits
                            // for approval.
                            if (IsAdministrator) WriteOutput($"[{Localization.Get("Waiting for Administrator approval…")}]\r\n");
                            await Session.StartAsync(root.GetProperty("cols").GetInt32(), root.GetProperty("rows").GetInt32());
                            if (disposed) return;
                            if (Session.ProcessName is { } processName) { automaticTitle = processName; PropertyChanged?.Invoke(this, new(nameof(Title))); }
                            // Ready is set before the first appearance message, because other
                            // callers of SendAppearance gate on Ready.
                            ready.TrySetResult(); SendAppearance(); break;
                        case "input":
                            // Typing into the tab counts as seeing any pending notice.
                            ClearAttention();
                            await Session.SendAsync(root.GetProperty("data").GetString()!); break;
                        case "bell": Notify("Terminal bell"); break;
                        case "opacity":
                            if (System.Windows.Window.GetWindow(view) is MainWindow opacityWindow)
                                opacityWindow.ChangeBackgroundOpacity(root.GetProperty("steps").GetDouble());
                            break;
                        case "commandCompleted":
                            var exitCode = root.GetProperty("exitCode").GetInt32();
                            // A failing command always notifies. A successful one notifies only
                            // when this tab is hidden or unfocused, so exit code 0 in the focused,
                            // visible tab stays silent.
                            if (exitCode != 0 || !Host.IsVisible || System.Windows.Window.GetWindow(Host)?.IsActive != true)
                                Notify("Command finished (exit code {0})", exitCode);
                            break;
                        case "copy":
                            // Copies only from the visible tab and ignores empty text. The
                            // selection version is echoed back so the page can match the
                            // confirmation to its selection.
                            var copiedText = root.GetProperty("data").GetString(); if (Host.IsVisible && !string.IsNullOrEmpty(copiedText)) { System.Windows.Clipboard.SetText(copiedText); core.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "copied", selectionVersion = root.GetProperty("selectionVersion").GetInt64() })); } break;
                        // Clipboard text goes back to the page, not straight to the session.
                        case "paste": if (Host.IsVisible && System.Windows.Clipboard.ContainsText()) core.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "paste", data = System.Windows.Clipboard.GetText() })); break;
                        case "tabShortcut":
                            // Only the sign of the direction is kept: -3 becomes -1, and 0 or 2
                            // becomes 1.
                            if (System.Windows.Window.GetWindow(view) is MainWindow tabWindow) tabWindow.NavigateTab(root.GetProperty("direction").GetInt32() < 0 ? -1 : 1, root.GetProperty("move").GetBoolean()); break;
                        case "appShortcut":
                            if (System.Windows.Window.GetWindow(view) is MainWindow shortcutWindow) shortcutWindow.RunShortcut(root.GetProperty("action").GetString()); break;
                        case "resize":
                            // The stored size is updated before the session resize, so Columns and
                            // Rows match what the session was given.
                            Columns = root.GetProperty("cols").GetInt32(); Rows = root.GetProperty("rows").GetInt32(); Session.Resize(Columns, Rows); break;
                    }
                }
                catch (OperationCanceledException error)
                {
                    // Cancellation cancels Ready and any other error faults it; both are also
                    // printed into the terminal. The TrySet calls leave an already completed Ready
                    // unchanged.
                    ready.TrySetCanceled(); WriteOutput($"\r\n[{error.Message}]\r\n");
                }
                catch (Exception error) { ready.TrySetException(error); WriteOutput($"\r\n[{Localization.Get("Terminal error: {0}", error.Message)}]\r\n"); }
            };
            // Output is hooked only after the message handler exists, and the page is loaded last.
            Session.Output += WriteOutput;
            core.Navigate("https://terminal.local/index.html");
        }
        catch (Exception error)
        {
            if (disposed) return;
            ready.TrySetException(error);
            // The error label replaces content only if the host is empty or still shows this view,
            // so other content placed there in the meantime is kept.
            if (host.Content is null || ReferenceEquals(host.Content, view))
            {
                var label = new TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap };
                // Bound through Localization so the message follows language changes.
                Localization.Bind(label, TextBlock.TextProperty, "Could not start terminal: {0}", () => new object[] { error.Message });
                host.Content = label;
            }
        }
        finally { dropdown.InitializationSurface.Children.Remove(initializationHost); }
    }

    private void WriteOutput(string text)
    {
        // Reads View once so the queued callback posts to the same control it checked here.
        var view = View;
        if (disposed || view is null) return;
        // The host may have been closed before WebView2 finished/declined
        // initialization; do not re-enter disposed native controls from a process
        // callback that races the close.
        view.Dispatcher.BeginInvoke(() => { if (!disposed) view.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "output", data = text })); });
    }

    public void Dispose()
    {
        // Repeat calls return at once. The flag is set first so queued callbacks and pending
        // awaits see it. Ready is cancelled for any waiters, session handlers are removed before
        // the session is disposed, and the view is detached from its parent before it is disposed.
        if (disposed) return;
        disposed = true;
        PropertyChangedEventManager.RemoveHandler(Localization.Current, LanguageChanged, nameof(Localization.LanguageCode));
        ready.TrySetCanceled();
        Session.Output -= WriteOutput;
        Session.Exited -= ProcessExited;
        Session.Completed -= QueueCompletedTabClose;
        Session.Dispose();
        if (View?.Parent is ContentControl parent) parent.Content = null;
        View?.Dispose();
    }
}
