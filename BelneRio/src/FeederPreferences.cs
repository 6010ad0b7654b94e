/*
 * Holds the feeder's display settings (a unit per measured quantity, panel scale, two ordered
 * channel id lists and two flags) and stores them as indented JSON. Load runs Normalize after
 * reading, and Save runs it before writing, so bad units, retired or unknown channel ids and
 * out-of-range scales are repaired on both paths. Normalize finds properties by reflection from
 * the Units keys, so those keys must match property names exactly.
 */
using System.Text.Json;
namespace BelneRio;

public sealed class FeederPreferences
{
    /// <summary>
    /// Length has no entry here, so Normalize leaves any value in it untouched.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> Units = new Dictionary<string, string[]> { ["Altitude"] = new[] { "ft", "m" }, ["Airspeed"] = new[] { "kt", "km/h", "mph", "m/s" }, ["VerticalSpeed"] = new[] { "ft/min", "m/s", "kt" }, ["Wind"] = new[] { "kt", "km/h", "mph", "m/s" }, ["Weight"] = new[] { "kg", "lb" }, ["Temperature"] = new[] { "°C", "°F" }, ["Pressure"] = new[] { "hPa", "inHg" } };
    public bool IncludeUnits { get; set; }
    public bool StartMainMinimized { get; set; }
    public string Altitude { get; set; } = "ft"; public string Airspeed { get; set; } = "kt"; public string VerticalSpeed { get; set; } = "ft/min"; public string Wind { get; set; } = "kt"; public string Weight { get; set; } = "kg"; public string Temperature { get; set; } = "°C"; public string Pressure { get; set; } = "hPa"; public string Length { get; set; } = "m";
    /// <summary>
    /// Normalize replaces any unit not in its allowed list, null included, with the default. It
    /// fills null channel lists with defaults, migrates old ids, drops unknown ones and keeps the
    /// first of any duplicates. It clamps the scale, so 200 becomes 175.
    /// </summary>
    public int PanelScale { get; set; } = 100; public string[] TextChannels { get; set; } = Channels.DefaultFiles.ToArray(); public string[] PanelChannels { get; set; } = Channels.DefaultPanel.ToArray(); public void Normalize()
    { var defaults = new FeederPreferences(); foreach (var (property, allowed) in Units) { var info = typeof(FeederPreferences).GetProperty(property)!; if (!allowed.Contains(info.GetValue(this) as string)) info.SetValue(this, info.GetValue(defaults)); } var valid = Channels.All.Select(c => c.Id).ToHashSet(StringComparer.Ordinal); TextChannels = (TextChannels ?? defaults.TextChannels).Select(MigrateChannel).Where(valid.Contains).Distinct().ToArray(); PanelChannels = (PanelChannels ?? defaults.PanelChannels).Select(MigrateChannel).Where(valid.Contains).Distinct().ToArray(); PanelScale = Math.Clamp(PanelScale, 75, 175); }
    /// <summary>
    /// Two old ids both map to netto, so a list holding both ends up with a single netto after
    /// Distinct.
    /// </summary>
    private static string MigrateChannel(string id) => id switch { "altitude" => "altitude_asl", "ground_asl" => "ground_native", "climb" => "vspeed", "maccready" or "wind_vertical" => "netto", _ => id };
    public static FeederPreferences Load(string path, out string? error)
    {
        error = null;
        // A missing file or a JSON null both yield defaults. Only the three caught exception types
        // become error text; any other exception propagates.
        try { if (!File.Exists(path)) return new(); var value = JsonSerializer.Deserialize<FeederPreferences>(File.ReadAllText(path)) ?? new(); value.Normalize(); return value; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { error = "Could not read telemetry settings; defaults loaded. " + ex.Message; return new(); }
    }
    /// <summary>
    /// The temp-then-move order means the target is only replaced by fully written content. The
    /// finally block removes a leftover temp file if writing or moving fails, and the exception
    /// still reaches the caller.
    /// </summary>
    public void Save(string path) { Normalize(); Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!); var temporary = path + ".tmp"; try { File.WriteAllText(temporary, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true })); File.Move(temporary, path, true); } finally { if (File.Exists(temporary)) File.Delete(temporary); } }
}
