/*
 * Persists user preferences as JSON under the local application-data folder. Load falls back to a
 * second file when the current one is missing, repairs out-of-range values, and returns defaults
 * if reading or parsing fails. Save writes a temporary file and then moves it over the target.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValriRel.Core;

namespace ValriRel.Services;

/// <summary>
/// Stores the view mode by name rather than by number in the JSON.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ViewMode>))]
public enum ViewMode { Window, Mini, Tray }

public sealed class UserSettings
{
    public string? AdapterId { get; set; }
    public int RangeIndex { get; set; }
    public ViewMode LastView { get; set; }
    public bool StartWithWindows { get; set; }
    public bool InBits { get; set; } = true;
    public string ScaleSelection { get; set; } = "Auto";
    public double ManualScaleBytesPerSecond { get; set; } = TrafficScale.DefaultManualBytesPerSecond;
    public int MiniOpacityPercent { get; set; } = 50;

    private static string PathName =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ValriRel", "settings.json");

    private static string LegacyPathName =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PulsoDeRed", "settings.json");

    public static UserSettings Load(string? path = null, string? legacyPath = null)
    {
        try
        {
            var location = path ?? PathName;
            // The fallback path is used only when the caller passes no path. Save always writes
            // the current path, so settings read from the fallback file move to the current
            // location on the next save.
            var legacy = legacyPath ?? (path == null ? LegacyPathName : null);
            if (!File.Exists(location) && legacy != null) location = legacy;
            var value = JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(location)) ?? new();
            // Out-of-range values are clamped rather than rejected: a stored RangeIndex of 7
            // becomes 2, and an opacity of 5 becomes 20.
            value.RangeIndex = Math.Clamp(value.RangeIndex, 0, 2);
            value.MiniOpacityPercent = Math.Clamp(value.MiniOpacityPercent, 20, 100);
            if (!TrafficScale.IsValidSelection(value.ScaleSelection))
                value.ScaleSelection = "Auto";
            if (!TrafficScale.IsValidManual(value.ManualScaleBytesPerSecond))
                value.ManualScaleBytesPerSecond = TrafficScale.DefaultManualBytesPerSecond;
            if (!Enum.IsDefined(value.LastView)) value.LastView = ViewMode.Window;
            return value;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            // A missing file arrives here as FileNotFoundException, which is an IOException, so a
            // first run gets the property defaults.
            return new UserSettings();
        }
    }

    public void Save(string? path = null)
    {
        try
        {
            path ??= PathName;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a side file and then replacing the target means an interrupted write
            // leaves the previous settings intact.
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(this));
            File.Move(temporary, path, true);
        }
        catch (Exception error)
        when (error is IOException or UnauthorizedAccessException)
        {
            // A locked settings file must never crash the application.
        }
    }
}
