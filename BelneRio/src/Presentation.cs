/*
 * Builds aircraft-reference lookup URIs, fetches and validates the JSON reply into aircraft
 * metadata, and caches each result by URI for a lifetime taken from the response's cache headers.
 * OutputWriter saves named text values into one directory, skipping values it has already written
 * unchanged. PanelPresentation turns a model name, a selected row list and wind readings into
 * display text, arrow angles and short labels. The reference client's URI builders are static and
 * feed GetAsync, which reads the body and passes its bytes to Parse.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelneRio;

/// <summary>Fault-isolated client for the public PHP aircraft-reference API.</summary>
public sealed class GliderReferenceClient : IDisposable
{
    private readonly HttpClient http;
    private readonly ConcurrentDictionary<string, (DateTimeOffset Expiry, ReferenceResult Result)> cache = new();

    public GliderReferenceClient(HttpMessageHandler? handler = null)
    {
        // Redirects are not followed, so any 3xx reply fails the OK check in GetAsync.
        handler ??= new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
        http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
    }

    /// <summary>
    /// A blank folder type falls back to the title as the identity. Otherwise the wingspan is
    /// appended, rounded to whole metres, so "LS8" with 18.0 gives "LS8_18m".
    /// </summary>
    public static Uri BuildAircraftUri(string? folderType, string? title, double? wingspan, bool? flapped)
    {
        if (string.IsNullOrWhiteSpace(folderType))
            return BuildUri(title, wingspan, flapped);

        var type = folderType.Trim();
        if (ValidWingspan(wingspan))
            type += $"_{wingspan!.Value.ToString("0", CultureInfo.InvariantCulture)}m";
        return BuildUri(type, wingspan, flapped);
    }

    private static bool ValidWingspan(double? wingspan) =>
        wingspan is > 0 and <= 100 && double.IsFinite(wingspan.Value);

    public static Uri BuildUri(string? type, double? wingspan, bool? flapped)
    {
        type = type?.Trim();
        // Rejects empty identities, identities over 256 UTF-8 bytes, and identities containing
        // control characters; callers get ArgumentException rather than a request.
        if (string.IsNullOrEmpty(type) || Encoding.UTF8.GetByteCount(type) > 256 ||
            type.Any(c => c < ' ' || c == 127))
            throw new ArgumentException("Invalid aircraft identity.");

        var query = "type=" + Uri.EscapeDataString(type);
        if (ValidWingspan(wingspan))
        {
            // The competition class is sent only with a valid wingspan and a known flap state. For
            // example, 18 with flapped true adds wingMeters=18 and competitionClass "18m flapped",
            // percent-encoded.
            query += "&wingMeters=" + wingspan!.Value.ToString("0.###", CultureInfo.InvariantCulture);
            if (flapped is { } hasFlaps)
            {
                var label = Math.Round(wingspan.Value).ToString("0", CultureInfo.InvariantCulture) +
                            (hasFlaps ? "m flapped" : "m no flaps");
                query += "&competitionClass=" + Uri.EscapeDataString(label);
            }
        }
        // The BELNERIO_REFERENCE_URL environment variable, when set, replaces the default
        // endpoint; the query is appended after "?".
        return new Uri((Environment.GetEnvironmentVariable("BELNERIO_REFERENCE_URL") ?? "https://glider-reference.example/api/GetGliderReference.php") + "?" + query);
    }

    public async Task<ReferenceResult> GetAsync(Uri uri, CancellationToken token)
    {
        // Cache entries are keyed by the absolute URI and used only until their expiry; stale
        // entries stay until overwritten or cleared.
        if (cache.TryGetValue(uri.AbsoluteUri, out var cached) && cached.Expiry > DateTimeOffset.UtcNow)
            return cached.Result;

        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.OK)
            throw new HttpRequestException($"Reference lookup unavailable (HTTP {(int)response.StatusCode}).");
        // Content-Length may be absent, so the streaming loop below enforces the same 65536-byte
        // cap.
        if (response.Content.Headers.ContentLength > 65536)
            throw new InvalidDataException("Reference response is too large.");
        // The body read gets its own five-second limit, linked to the caller's token, so either
        // one can cancel it.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        using var stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
        using var body = new MemoryStream();
        var buffer = new byte[4096];
        int read;
        while ((read = await stream.ReadAsync(buffer, timeout.Token).ConfigureAwait(false)) > 0)
        {
            if (body.Length + read > 65536) throw new InvalidDataException("Reference response is too large.");
            body.Write(buffer, 0, read);
        }

        var result = Parse(body.ToArray());
        // Lifetime is the server's max-age minus Age, clamped to between zero and the fallback.
        // For a matched reply with max-age 600 and Age 100, 500 is clamped to 300 seconds.
        var fallback = result.Status == "matched" ? 300 : 60;
        var age = response.Headers.Age?.TotalSeconds ?? 0;
        var remaining = Math.Clamp((response.Headers.CacheControl?.MaxAge?.TotalSeconds ?? fallback) - age, 0, fallback);
        result = result with { Ttl = TimeSpan.FromSeconds(remaining) };
        // The whole cache is dropped once it holds 16 entries, which keeps it small without
        // per-entry eviction.
        if (cache.Count >= 16) cache.Clear();
        // Replies marked no-store, or with no lifetime left, are returned but not cached.
        if (response.Headers.CacheControl?.NoStore != true && remaining > 0)
            cache[uri.AbsoluteUri] = (DateTimeOffset.UtcNow + result.Ttl, result);
        return result;
    }

    public static ReferenceResult Parse(byte[] bytes)
    {
        using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 16 });
        var root = document.RootElement;
        // The root must be an object with ok true, integer schemaVersion 1 and a string status;
        // anything else throws.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True ||
            !root.TryGetProperty("schemaVersion", out var schema) || schema.ValueKind != JsonValueKind.Number || !schema.TryGetInt32(out var schemaVersion) || schemaVersion != 1 ||
            !root.TryGetProperty("status", out var statusElement) || statusElement.ValueKind != JsonValueKind.String)
            throw new InvalidDataException("Unrecognized aircraft reference response.");
        if (statusElement.GetString() == "unknown")
            return new ReferenceResult(null, "unknown", TimeSpan.FromSeconds(60));
        if (statusElement.GetString() != "matched" || !root.TryGetProperty("glider", out var glider) || glider.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Invalid matched aircraft reference.");

        static string? Str(JsonElement source, string key) => source.TryGetProperty(key, out var element) && element.ValueKind == JsonValueKind.String ? element.GetString() : null;
        // Only finite, strictly positive numbers count, so zero or negative values read as
        // missing.
        static double? Num(JsonElement source, string key) => source.TryGetProperty(key, out var element) && element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out var value) && double.IsFinite(value) && value > 0 ? value : null;

        if (string.IsNullOrWhiteSpace(Str(glider, "gliderKey")))
            throw new InvalidDataException("Matched aircraft has no canonical key.");
        bool? hasFlaps = glider.TryGetProperty("hasFlaps", out var flaps) &&
                         flaps.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? flaps.GetBoolean() : null;
        var count = Num(glider, "flapCount");
        // A flap count is kept only if it is a whole number from 2 to 256.
        int? flapCount = count is >= 2 and <= 256 && count is { } safeCount && safeCount == Math.Truncate(safeCount) ? (int)count! : null;
        var labels = new Dictionary<int, string>();
        if (glider.TryGetProperty("flapLabels", out var labelObject) && labelObject.ValueKind == JsonValueKind.Object)
            foreach (var property in labelObject.EnumerateObject())
                if (int.TryParse(property.Name, out var index) && index > 0 && index <= (flapCount ?? 256) &&
                    property.Value.ValueKind == JsonValueKind.String &&
                    property.Value.GetString() is { Length: > 0 and <= 64 } label)
                    labels[index] = label;

        var key = Str(glider, "gliderKey")!;
        var metadata = new AircraftMetadata(Str(glider, "displayName") ?? key,
            Num(glider, "vneTasKph"), Num(glider, "maxWeightKg"), labels,
            hasFlaps, hasFlaps == false ? null : flapCount, key);
        return new ReferenceResult(metadata, "matched", TimeSpan.FromSeconds(300));
    }

    public void Dispose() => http.Dispose();
}

public sealed class OutputWriter(string directory)
{
    public string DirectoryPath { get; } = Path.GetFullPath(directory);
    /// <summary>
    /// UTF-8 without a byte-order mark.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false);
    private readonly Dictionary<string, string> written = new(StringComparer.Ordinal);

    public string? Write(IEnumerable<KeyValuePair<string, string>> values)
    {
        var errors = new List<string>();
        foreach (var (name, content) in values)
        {
            var path = Path.Combine(DirectoryPath, name);
            // This skips only values this instance already wrote with identical content whose file
            // still exists. A file changed on disk since then is not rewritten.
            if (written.TryGetValue(name, out var previous) && previous == content && File.Exists(path)) continue;
            string? temp = null;
            try
            {
                Directory.CreateDirectory(DirectoryPath);
                // Content goes to a unique hidden temp file first and is then moved over the
                // target, so readers see either the old or the new file.
                temp = Path.Combine(DirectoryPath, $".{name}.{Guid.NewGuid():N}.tmp");
                File.WriteAllText(temp, content, Utf8);
                File.Move(temp, path, true);
                written[name] = content;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Failures are collected per name and do not stop the remaining values.
                errors.Add(name + ": " + exception.Message);
            }
            finally
            {
                // After a successful move the temp file no longer exists, and deleting a missing
                // file is harmless. After a failure this removes the leftover.
                if (temp != null) try { File.Delete(temp); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { /* abandoned temp cleanup is non-fatal */ }
            }
        }
        // Returns null when every value was written or skipped, otherwise one line per failed
        // name.
        return errors.Count == 0 ? null : string.Join(Environment.NewLine, errors);
    }
}

internal static class PanelPresentation
{
    public static string AircraftName(string? model, string? catalogName)
    {
        // The catalog name wins over the model name whenever it is non-blank.
        var name = string.IsNullOrWhiteSpace(catalogName) ? model?.Trim() : catalogName.Trim();
        // Blank names and names starting with "TT:" become "Your glider". Otherwise one trailing
        // parenthesised group without nested brackets is removed, so "ASK 21 (Club)" becomes "ASK
        // 21".
        return string.IsNullOrWhiteSpace(name) || name.StartsWith("TT:", StringComparison.OrdinalIgnoreCase) ? "Your glider" : Regex.Replace(name, @"\s+\([^()]*\)$", "");
    }

    public static IEnumerable<string> Rows(IEnumerable<string> selected, bool? hasFlaps)
    {
        var windShown = false;
        foreach (var id in selected)
        {
            // Flaps are hidden only when the aircraft is known to have none; an unknown flap state
            // keeps the row.
            if (id == "flaps" && hasFlaps == false) continue;
            // Wind speed and direction collapse into a single "wind" row at the position of
            // whichever appears first.
            if (id is "wind_speed" or "wind_direction")
            {
                if (!windShown) { yield return "wind"; windShown = true; }
            }
            else yield return id;
        }
    }

    public static string Wind(IReadOnlyDictionary<string, Reading> readings)
    {
        var direction = readings.GetValueOrDefault("wind_direction");
        var speed = readings.GetValueOrDefault("wind_speed");
        // Direction shows N/A when its reading or value is missing; speed shows N/A when its
        // reading or display text is missing.
        return (direction?.Value is null ? "N/A" : direction.Text + "°") + " @ " + (speed?.Display ?? "N/A");
    }

    public static double? ArrowBearing(string id, double? bearing)
    {
        if (bearing is not { } value || !double.IsFinite(value)) return null;
        // Wind bearings are turned by 180 degrees. The double modulo maps any finite value into
        // [0, 360), so -90 gives 270 and wind at 350 gives 170.
        return ((value + (id == "wind" ? 180 : 0)) % 360 + 360) % 360;
    }

    /// <summary>
    /// Ids without a short label are shown as they are.
    /// </summary>
    public static string Label(string id) => id switch
    {
        "altitude_asl" => "ASL", "altitude_agl" => "AGL", "ground_native" => "ELEV",
        "heading" => "HDG", "track" => "TRK", "speed" => "GS", "ias" => "IAS",
        "tas" => "TAS", "vspeed" => "V/SPD", "wind" => "WIND", "netto" => "NETTO",
        "weight" => "WT", "flaps" => "FLAPS", "temperature" => "TEMP", "pressure" => "PRESS",
        "gear" => "GEAR", "on_ground" => "STATE", "sim_rate" => "SIM", _ => id
    };
}
