/*
 * Holds the user's settings with their defaults and reads and writes them as indented JSON in a
 * folder under local application data; the shortcuts go through a converter so the options grid
 * shows them as one editable line.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Terminal.App;

/// <summary>What the Options dialog edits, saved as JSON beside the WebView2 data.</summary>
public sealed class TerminalOptions
{
    private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TildeDock", "options.json");

    /// <summary>
    /// Defaults to the two-letter code of the UI culture; Localization translates only "de".
    /// </summary>
    public string Language { get; set; } = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
    public string FontFamily { get; set; } = "Cascadia Mono, Consolas, monospace";
    public double FontSize { get; set; } = 14;
    public string Foreground { get; set; } = "#CCCCCC";
    public string Background { get; set; } = "#0C0C0C";
    /// <summary>
    /// A percentage that ChangeBackgroundOpacity keeps within 20 to 100.
    /// </summary>
    public int BackgroundOpacity { get; set; } = 100;
    public bool ShowProcessNameInTab { get; set; } = true;
    public bool ShowAttentionIcon { get; set; } = true;
    public bool AttentionSound { get; set; }
    public bool CloseTabOnExit { get; set; } = true;
    [TypeConverter(typeof(ShortcutsConverter))]
    public Dictionary<string, string> AppShortcuts { get; set; } = new()
    {
        ["NewTab"] = "Ctrl+Shift+T", ["NewAdministratorTab"] = "Ctrl+Shift+A", ["CloseTab"] = "Ctrl+Shift+W",
        ["RenameTab"] = "Ctrl+Shift+R", ["Hide"] = "Ctrl+Shift+H", ["Options"] = "Ctrl+Shift+O",
    };

    /// <summary>
    /// Without a file every default applies; a file sets only the properties it holds, and a saved
    /// shortcut dictionary replaces the default one as a whole.
    /// </summary>
    public static TerminalOptions Load() => File.Exists(FilePath) ? JsonSerializer.Deserialize<TerminalOptions>(File.ReadAllText(FilePath))! : new();

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    // The Options dialog edits the shortcuts as one line: "Action=Gesture; …".
    private sealed class ShortcutsConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) => sourceType == typeof(string);
        /// <summary>
        /// Splits on ';' and then at the first '=' only, so "Hide = Ctrl+H; Options=Ctrl+O" gives
        /// two entries; an entry without '=' or a repeated action makes the conversion throw.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value) => ((string)value)
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(pair => pair.Split('=', 2, StringSplitOptions.TrimEntries)).ToDictionary(pair => pair[0], pair => pair[1]);
        public override object ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type destinationType) =>
            string.Join("; ", ((Dictionary<string, string>)value!).Select(pair => $"{pair.Key}={pair.Value}"));
    }
}
