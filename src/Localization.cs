/*
 * Keeps one shared language setting and looks texts up by their English wording; setting the
 * language raises both events so that every text bound through Bind is set again.
 */
using System.ComponentModel;
using System.Windows;

namespace Terminal.App;

/// <summary>The program's texts: the English text is the key, German the one other language.</summary>
public sealed class Localization : INotifyPropertyChanged
{
    private static readonly Dictionary<string, string> German = new()
    {
        ["Show/Hide"] = "Anzeigen/Ausblenden",
        ["Options"] = "Optionen",
        ["Exit"] = "Beenden",
        ["Terminal scrollback"] = "Terminalverlauf",
        ["Terminal bell"] = "Terminalglocke",
        ["Process exited (code {0})"] = "Prozess beendet (Code {0})",
        ["Command finished (exit code {0})"] = "Befehl beendet (Exitcode {0})",
        ["Waiting for Administrator approval…"] = "Warten auf Administratorfreigabe…",
        ["Terminal error: {0}"] = "Terminalfehler: {0}",
        ["Could not start terminal: {0}"] = "Terminal konnte nicht gestartet werden: {0}",
        ["New Administrator tab"] = "Neuer Administrator-Tab",
        ["Rename"] = "Umbenennen",
        ["Close"] = "Schließen",
        ["Tab title:"] = "Tabtitel:",
    };
    private string languageCode = "en";

    public static Localization Current { get; } = new();
    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? Changed;

    public string LanguageCode
    {
        get => languageCode;
        // PropertyChanged serves data bindings on LanguageCode, while Changed reaches the handlers
        // that Bind adds.
        set { languageCode = value; PropertyChanged?.Invoke(this, new(nameof(LanguageCode))); Changed?.Invoke(this, EventArgs.Empty); }
    }

    /// <summary>
    /// German is used only for the code "de" with a listed key; any other code or text falls back
    /// to the key itself, so in German Get("Terminal error: {0}", "x") gives "Terminalfehler: x".
    /// </summary>
    public static string Get(string text, params object?[] arguments) =>
        string.Format(Current.languageCode == "de" && German.TryGetValue(text, out var german) ? german : text, arguments);

    // Sets the property to the text now and again whenever the language changes.
    public static void Bind(DependencyObject target, DependencyProperty property, string text, Func<object[]>? arguments = null)
    {
        void Update(object? sender, EventArgs e) => target.SetValue(property, Get(text, arguments?.Invoke() ?? []));
        Update(null, EventArgs.Empty);
        // The handler stays on the shared instance, so the target keeps being updated for as long
        // as the program runs.
        Current.Changed += Update;
    }
}
