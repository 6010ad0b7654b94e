/*
 * Installs signed in-place updates for a portable app folder, using a staging folder beside the
 * app and a journal so an interrupted install can be rolled back. The running app checks a signed
 * version feed, downloads and checks the archive, and unpacks it into the staging folder together
 * with a copy of the helper executable; Prepare does all of this. A separate helper process
 * started from that staging folder waits for the app to exit and takes a per-folder mutex. It then
 * runs Apply, which backs up every managed file, writes a journal, replaces files and writes the
 * inventory last as the commit point. If Apply fails, or at the next Startup, Recover uses the
 * journal and the backups to put the old files back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

internal static class AppUpdate
{
    internal const string Product = "MIRINOR-Stream-Feeder";
    internal const string Exe = "MIRINOR Stream Feeder.exe";
    internal const string HelperExe = "MIRINOR Stream Feeder.Updater.exe";
    internal const string Inventory = "app-files.json";
    /// <summary>
    /// The exact set of names a signed inventory must list: ReadInventory rejects any other name
    /// and requires every one of these, so files not named here are never touched.
    /// </summary>
    internal static readonly string[] ManagedNames =
    {
        "MIRINOR Stream Feeder.exe","MIRINOR Stream Feeder.dll","MIRINOR Stream Feeder.deps.json",
        "MIRINOR Stream Feeder.runtimeconfig.json","MIRINOR Stream Feeder.Updater.exe",
        "MIRINOR Stream Feeder.Updater.dll","MIRINOR Stream Feeder.Updater.deps.json",
        "MIRINOR Stream Feeder.Updater.runtimeconfig.json","Microsoft.FlightSimulator.SimConnect.dll",
        "SimConnect.dll","VERSION","README.md","NOTICE.md","UPDATER-LICENSE.md","settings.example.json"
    };
    /// <summary>
    /// The helper's own files. Prepare copies them into the staging folder, and the helper runs
    /// from that copy while the app folder is rewritten.
    /// </summary>
    internal static readonly string[] HelperFiles =
    {
        "MIRINOR Stream Feeder.Updater.exe","MIRINOR Stream Feeder.Updater.dll",
        "MIRINOR Stream Feeder.Updater.deps.json","MIRINOR Stream Feeder.Updater.runtimeconfig.json"
    };
    internal const string StageName = ".app-update";
    internal const string Server = "https://updates.example/otherdata/tools/";
    internal const string Feed = Server + "MIRINOR-Stream-Feeder.version.json";
    internal const string Archive = Server + "MIRINOR-Stream-Feeder.zip";
    /// <summary>
    /// Caps the downloaded archive; ParseRelease also rejects any advertised size above it.
    /// </summary>
    private const long MaxZip = 64L * 1024 * 1024;
    /// <summary>
    /// Caps the total uncompressed size of all archive entries together.
    /// </summary>
    private const long MaxExpanded = 256L * 1024 * 1024;
    /// <summary>
    /// Unknown JSON properties make deserialization throw, and so does nesting deeper than 16. That
    /// throw is a JsonException, not an InvalidDataException, so CheckForUpdateAsync reports it as
    /// "unavailable" rather than "verification failed".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        MaxDepth = 16,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// Signed description of one release. Property names are lowercase so they match the feed's
    /// JSON keys exactly.
    /// </summary>
    internal sealed class Release
    {
        public string? signature { get; set; }
        public string? keyId { get; set; }
        public int schema { get; set; }
        public string? product { get; set; }
        public string? version { get; set; }
        public string? sha256 { get; set; }
        public long size { get; set; }
    }
    /// <summary>
    /// Signed inventory mapping each managed file name to its lowercase SHA-256 hex.
    /// </summary>
    internal sealed class Files
    {
        public string? signature { get; set; }
        public string? keyId { get; set; }
        public int schema { get; set; }
        public string? product { get; set; }
        public string? version { get; set; }
        public Dictionary<string, string>? files { get; set; }
    }

    internal static bool Enabled => true;
    internal static string Json(object value) => JsonSerializer.Serialize(value, JsonOptions);
    /// <summary>
    /// Refuses files over 1 MiB before reading them. Deserialize can still return null (for a
    /// literal null), so callers check the result.
    /// </summary>
    private static T? Read<T>(string path) where T : class
    {
        Require(new FileInfo(path).Length <= 1024 * 1024, "Update metadata is too large.");
        return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions);
    }
    private static void Require(bool ok, string message)
    {
        if (!ok) throw new InvalidDataException(message);
    }
    /// <summary>
    /// Gives 64 lowercase hex characters with no dashes, the same form IsHash accepts and the
    /// signed files store.
    /// </summary>
    internal static string Hash(byte[] bytes)
    {
        using SHA256 sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }
    internal static string HashFile(string path)
    {
        using FileStream input = File.OpenRead(path);
        using SHA256 sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
    }
    private static bool IsHash(string? s) => s != null && Regex.IsMatch(s, "\\A[0-9a-f]{64}\\z");
    internal static Version ParseVersion(string? s)
    {
        Require(s != null && Regex.IsMatch(s, "\\A(0|[1-9][0-9]{0,4})\\.(0|[1-9][0-9]{0,4})\\.(0|[1-9][0-9]{0,4})\\z"),
            "Invalid release version.");
        Version v = new(s!);
        return new Version(v.Major, v.Minor, v.Build, 0);
    }
    /// <summary>
    /// Checks size, schema, product, hash format and size range first, then the version format, and
    /// only then passes the signature to ReleaseTrust.Verify.
    /// </summary>
    internal static Release ParseRelease(byte[] bytes)
    {
        Require(bytes.Length <= 64 * 1024, "Version file is too large.");
        Release? r = JsonSerializer.Deserialize<Release>(bytes, JsonOptions);
        Require(r != null && r.schema == 1 && r.product == Product && IsHash(r.sha256) &&
                r.size > 0 && r.size <= MaxZip, "Invalid standalone version file.");
        ParseVersion(r!.version);
        VerifyRelease(r);
        return r!;
    }
    private static void VerifyRelease(Release r)
    {
        ReleaseTrust.Verify(ReleaseTrust.ReleaseMessage(r.product, r.version, r.sha256, r.size),
            r.signature, r.keyId);
    }
    /// <summary>
    /// Only the exact feed and archive addresses pass, so a caller-supplied Uri can reach no other
    /// host or path.
    /// </summary>
    internal static void CheckUrl(Uri url)
    {
        Require(url.AbsoluteUri == Feed || url.AbsoluteUri == Archive, "Unexpected update address.");
    }
    /// <summary>
    /// Blocks on the async HTTP calls, so callers run it inside Task.Run. One 30-second token
    /// covers the headers and the whole body.
    /// </summary>
    internal static byte[] Download(Uri url, long limit)
    {
        CheckUrl(url);
        using HttpClientHandler handler = new() { AllowAutoRedirect = false, UseCookies = false };
        using HttpClient client = new(handler);
        using CancellationTokenSource cts = new(TimeSpan.FromSeconds(30));
        client.DefaultRequestHeaders.UserAgent.ParseAdd("MIRINOR-Stream-Feeder/" + ProductVersion.Value);
        client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        using HttpResponseMessage r = client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token).GetAwaiter().GetResult();
        // EnsureSuccessStatusCode throws on any non-2xx status. The next check also rejects 2xx
        // codes other than 200, such as partial content.
        r.EnsureSuccessStatusCode();
        // A Content-Length header is optional here. When it is absent, the loop below enforces the
        // limit chunk by chunk.
        Require(r.StatusCode == HttpStatusCode.OK && (r.Content.Headers.ContentLength == null ||
                r.Content.Headers.ContentLength <= limit), "Update server did not return a valid file.");
        using Stream stream = r.Content.ReadAsStreamAsync(cts.Token).GetAwaiter().GetResult();
        using MemoryStream ms = new();
        byte[] b = new byte[64 * 1024];
        int n;
        while ((n = stream.ReadAsync(b, 0, b.Length, cts.Token).GetAwaiter().GetResult()) > 0)
        {
            Require(ms.Length + n <= limit, "Update download exceeded its limit.");
            ms.Write(b, 0, n);
        }
        return ms.ToArray();
    }
    /// <summary>
    /// Rejects network (UNC) paths. It then walks from the full path up to the drive root and
    /// refuses any existing component that is a reparse point, such as a symlink or junction.
    /// </summary>
    private static void NoLinks(string path)
    {
        path = Path.GetFullPath(path);
        Require(!path.StartsWith(@"\\"), "Use a local app folder.");
        for (string? p = path; !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p))
            if (File.Exists(p) || Directory.Exists(p))
                Require((File.GetAttributes(p) & FileAttributes.ReparsePoint) == 0,
                    "Linked update paths are not supported.");
    }
    /// <summary>
    /// Turns an archive- or inventory-relative name into a full path under root, or throws.
    /// Example: "docs/a.txt" passes. "../x", "a." (trailing dot) and "con.txt" (first dot-part is a
    /// device name) are each rejected. So is any name whose first segment is the staging folder.
    /// </summary>
    internal static string SafePath(string root, string name)
    {
        Require(!string.IsNullOrEmpty(name) && name.Length <= 220 && !name.Contains('\\') && !Path.IsPathRooted(name),
            "Invalid update filename.");
        foreach (string part in name.Split('/'))
        {
            Require(part.Length > 0 && part != "." && part != ".." && part.TrimEnd(' ', '.') == part &&
                    part.IndexOfAny(Path.GetInvalidFileNameChars()) < 0, "Unsafe update filename.");
            Require(!Regex.IsMatch(part.Split('.')[0], "\\A(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])\\z", RegexOptions.IgnoreCase),
                "Reserved update filename.");
        }
        Require(!name.Split('/')[0].Equals(StageName, StringComparison.OrdinalIgnoreCase),
            "Update archive uses its working folder.");
        string full = Path.GetFullPath(Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar)));
        // The prefix check, with a trailing separator, makes "C:\App2" fail for root "C:\App".
        Require(full.StartsWith(Path.GetFullPath(root).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase),
            "Update path leaves the app folder.");
        NoLinks(root);
        string cur = root;
        // Checks every intermediate component, not just the result, so a linked subfolder created
        // later is caught too.
        foreach (string part in name.Split('/')) { cur = Path.Combine(cur, part); NoLinks(cur); }
        return full;
    }
    private static string Stage(string root)
    {
        NoLinks(root);
        string stage = Path.Combine(root, StageName);
        NoLinks(stage);
        return stage;
    }
    /// <summary>
    /// Holds the per-folder mutex taken by Enter. Dispose releases it once and nulls it, so a
    /// second Dispose does nothing.
    /// </summary>
    internal sealed class Gate : IDisposable
    {
        private Mutex? mutex;
        internal Gate(Mutex m) => mutex = m;
        public void Dispose()
        {
            if (mutex != null) { mutex.ReleaseMutex(); mutex.Dispose(); mutex = null; }
        }
    }
    /// <summary>
    /// Written to the staging folder's owner file. A staging folder copied or moved with the app
    /// then no longer matches its new root and is left alone.
    /// </summary>
    private static string Owner(string root)
    {
        return "MIRINOR-Stream-Feeder\n" + Path.GetFullPath(root).TrimEnd('\\').ToUpperInvariant();
    }
    private static void CheckTree(string path)
    {
        NoLinks(path);
        foreach (string p in Directory.GetFileSystemEntries(path)) { NoLinks(p); if (Directory.Exists(p)) CheckTree(p); }
    }
    /// <summary>
    /// Throws when the owner file is missing or does not match, so Clean and Recover never act on a
    /// folder this root did not create.
    /// </summary>
    private static void CheckStage(string root)
    {
        string stage = Stage(root);
        NoLinks(Path.Combine(stage, "owner"));
        Require(File.ReadAllText(Path.Combine(stage, "owner")) == Owner(root),
            "Unrecognized update working folder; preserved.");
        CheckTree(stage);
    }
    /// <summary>
    /// The mutex name uses the first 32 hex characters of the SHA-256 of the uppercased full root,
    /// so the same folder written in different case maps to one mutex. WaitOne(0) does not wait,
    /// and null means another holder is active. An abandoned mutex counts as acquired.
    /// </summary>
    internal static Gate? Enter(string root)
    {
        string scope = Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(root).TrimEnd('\\').ToUpperInvariant())).Substring(0, 32);
        Mutex m = new(false, "Local\\BelneRioApp." + scope);
        bool ok;
        try { ok = m.WaitOne(0); } catch (AbandonedMutexException) { ok = true; }
        if (!ok) { m.Dispose(); return null; }
        return new Gate(m);
    }
    /// <summary>
    /// With verify set, every listed file must exist on disk with the signed hash, so a locally
    /// edited package is never updated. Names are compared case-insensitively for duplicates but
    /// must match ManagedNames exactly.
    /// </summary>
    internal static Files ReadInventory(string root, bool verify)
    {
        Files inv = Read<Files>(SafePath(root, Inventory))!;
        Require(inv != null && inv.schema == 1 && inv.product == Product && inv.files != null &&
            inv.files.Count > 0 && inv.files.Count < 1000, "Invalid standalone app inventory.");
        ReleaseTrust.Verify(ReleaseTrust.InventoryMessage(inv!.product, inv.version, inv.files!), inv.signature, inv.keyId);
        ParseVersion(inv.version);
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (var item in inv.files!)
        {
            string p = SafePath(root, item.Key);
            Require(ManagedNames.Contains(item.Key, StringComparer.Ordinal) && seen.Add(item.Key) &&
                IsHash(item.Value), "Invalid or user-owned inventory entry.");
            if (verify)
                Require(File.Exists(p) && HashFile(p) == item.Value,
                    "App file changed or missing: " + item.Key + ". Extract a fresh ZIP to update.");
        }
        foreach (string name in ManagedNames)
            Require(inv.files.ContainsKey(name), "Incomplete app package: " + name);
        return inv;
    }
    /// <summary>
    /// Removes the staging folder. It deletes ordinary files first, then directories longest path
    /// first, then the markers, with owner last, so a partial cleanup still leaves a folder
    /// CheckStage recognises.
    /// </summary>
    private static void Clean(string root)
    {
        string stage = Stage(root);
        if (!Directory.Exists(stage)) return;
        CheckStage(root);
        try
        {
            string helper = Path.Combine(stage, HelperExe);
            // Opening the helper exclusively throws IOException while it is still running. The
            // catch below then keeps the whole folder, and Prepare reports that an updater is
            // still finishing.
            if (File.Exists(helper)) using (new FileStream(helper, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            foreach (string f in Directory.GetFiles(stage, "*", SearchOption.AllDirectories))
                if (f != Path.Combine(stage, "owner") && f != Path.Combine(stage, "journal.json") &&
                    f != Path.Combine(stage, "finished")) File.Delete(f);
            foreach (string d in Directory.GetDirectories(stage, "*", SearchOption.AllDirectories)
                .OrderByDescending(p => p.Length)) Directory.Delete(d);
            foreach (string marker in new[] { "journal.json", "finished", "owner" })
                if (File.Exists(Path.Combine(stage, marker))) File.Delete(Path.Combine(stage, marker));
            Directory.Delete(stage);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Leaves a complete, verified staging folder or throws. On failure after the folder is
    /// created, the catch removes it.
    /// </summary>
    internal static bool Prepare(string root, Release release, Func<Uri, long, byte[]> get)
    {
        VerifyRelease(release);
        Require(!File.Exists(Path.Combine(root, "FlightSimulator2024.exe")),
            "Keep the app package outside the MSFS Content folder.");
        // Requires the installed files to match their signed inventory before anything is
        // downloaded.
        Files oldInventory = ReadInventory(root, true);
        Require(ParseVersion(release.version) > ParseVersion(oldInventory.version), "Update is not newer than this package.");
        byte[] archive = get(new Uri(Archive), release.size);
        Require(archive.Length == release.size && Hash(archive) == release.sha256,
            "Update checksum mismatch; current version kept.");
        string stage = Stage(root);
        // Any earlier staging folder is cleaned first. If cleaning could not remove it, this
        // update stops.
        if (Directory.Exists(stage)) { Clean(root); Require(!Directory.Exists(stage), "An updater is still finishing. Try next launch."); }
        Directory.CreateDirectory(stage);
        File.WriteAllText(Path.Combine(stage, "owner"), Owner(root));
        try
        {
            string unpacked = Path.Combine(stage, "new");
            Directory.CreateDirectory(unpacked);
            using (MemoryStream ms = new(archive))
            using (ZipArchive zip = new(ms, ZipArchiveMode.Read))
            {
                long expanded = 0; HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
                Require(zip.Entries.Count < 1000, "Too many update files.");
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    Require(!entry.FullName.EndsWith("/"), "Unexpected directory entry in release ZIP.");
                    string target = SafePath(unpacked, entry.FullName);
                    Require(names.Add(entry.FullName), "Duplicate update filename.");
                    // The upper 16 bits of the external attributes hold a Unix mode, where 0xA000
                    // is a symlink. The low bit 0x400 is the Windows reparse-point attribute.
                    Require((entry.ExternalAttributes >> 16 & 0xF000) != 0xA000 &&
                        (entry.ExternalAttributes & 0x400) == 0, "Linked ZIP entries are not supported.");
                    // Written as a subtraction, so adding a huge declared length cannot overflow
                    // the running total.
                    Require(entry.Length >= 0 && entry.Length <= MaxExpanded - expanded,
                        "Expanded update exceeds its limit.");
                    expanded += entry.Length;
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    using Stream input = entry.Open(); using FileStream output = new(target, FileMode.CreateNew);
                    byte[] b = new byte[64 * 1024]; int n; long total = 0;
                    // The declared length is not trusted: the bytes are counted as they are copied
                    // and must match it exactly. CreateNew also fails on a second write to the
                    // same path.
                    while ((n = input.Read(b, 0, b.Length)) > 0) { total += n; Require(total <= entry.Length, "Invalid ZIP length."); output.Write(b, 0, n); }
                    Require(total == entry.Length, "Truncated ZIP entry.");
                }
            }
            Files newInventory = ReadInventory(unpacked, true);
            Require(newInventory.version == release.version, "ZIP and version file disagree.");
            // The +1 is the inventory file itself, which its own list cannot name, so any file
            // beyond the listed ones fails this check.
            Require(Directory.GetFiles(unpacked, "*", SearchOption.AllDirectories).Length ==
                newInventory.files!.Count + 1, "ZIP contains unlisted files.");
            Require(File.ReadAllText(Path.Combine(unpacked, "VERSION")).Trim() == release.version, "Package version mismatch.");
            foreach (string name in newInventory.files!.Keys)
            {
                string path = SafePath(root, name);
                // A name new in this release must not already exist in the app folder, so user
                // files are never overwritten.
                Require(oldInventory.files!.ContainsKey(name) || (!File.Exists(path) && !Directory.Exists(path)),
                    "Update would replace unrelated data: " + name);
            }
            File.WriteAllText(Path.Combine(stage, "release.json"), Json(release));
            // The old signed inventory is saved here; Recover and VerifyHelper later check it
            // against the journal and the helper.
            File.Copy(Path.Combine(root, Inventory), Path.Combine(stage, "source-inventory.json"));
            foreach (string name in HelperFiles)
                File.Copy(Path.Combine(root, name), Path.Combine(stage, name));
            return true;
        }
        catch { Clean(root); throw; }
    }
    /// <summary>
    /// Refuses to run elevated. Otherwise it runs the check with the real downloader and a launch
    /// action that starts the helper in apply mode.
    /// </summary>
    internal static async Task<bool> CheckAsync(string root, Action<string> status, Func<bool> canRestart,
        string? output, Func<bool> minimized)
    {
        if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
        {
            status("Open the app normally (not as administrator) for automatic updates.");
            return false;
        }
        return await CheckForUpdateAsync(root, status, canRestart, Download,
            () => Launch(root, false, output, minimized()));
    }
    /// <summary>
    /// get and launch are passed in, so the flow can run without network or process start. It
    /// returns true only after the helper has been launched.
    /// </summary>
    internal static async Task<bool> CheckForUpdateAsync(string root, Action<string> status, Func<bool> canRestart,
        Func<Uri, long, byte[]> get, Action launch)
    {
        try
        {
            status("Checking for app updates...");
            Release release = await Task.Run(() => ParseRelease(get(new Uri(Feed), 64 * 1024)));
            if (ParseVersion(release.version) <= ParseVersion(ProductVersion.Value))
            { status("App is up to date."); return false; }
            status("Downloading app v" + release.version + "...");
            await Task.Run(() => Prepare(root, release, get));
            // When the caller cannot restart now, the staged update stays on disk, and Startup
            // launches it on a later run.
            if (!canRestart())
            { status("Update ready — restart when your stream is finished."); return false; }
            status("Updating app and reopening...");
            launch();
            return true;
        }
        catch (InvalidDataException) { status("Update verification failed; current version kept."); return false; }
        catch (Exception) { status("App update unavailable; current version kept. Checks again next launch."); return false; }
    }
    /// <summary>
    /// File.Copy fails if the temp file already exists, so any leftover is removed first. The
    /// copy's hash is checked before Replace or Move swaps it into place.
    /// </summary>
    private static void AtomicCopy(string source, string destination, string temp, string expected)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        if (File.Exists(temp)) File.Delete(temp);
        File.Copy(source, temp);
        Require(HashFile(temp) == expected, "Update copy changed; replacement stopped.");
        if (File.Exists(destination)) File.Replace(temp, destination, null); else File.Move(temp, destination);
    }
    /// <summary>
    /// Restores the pre-update files from stage\old. It works only when the journal matches both
    /// signed inventories and the live inventory is still the old one.
    /// </summary>
    internal static void Recover(string root)
    {
        string stage = Stage(root);
        CheckStage(root);
        string jf = Path.Combine(stage, "journal.json");
        // Apply writes the journal before touching any app file, so no journal means nothing was
        // changed and the staging folder can simply be removed.
        if (!File.Exists(jf)) { Clean(root); return; }
        Journal? j = Read<Journal>(jf);
        Require(j != null && IsHash(j.oldInventory) && IsHash(j.newInventory) && j.changes != null,
            "Invalid app recovery record.");
        string inventoryPath = SafePath(root, Inventory);
        Files oldIndex = Read<Files>(Path.Combine(stage, "source-inventory.json"))!;
        ReleaseTrust.Verify(ReleaseTrust.InventoryMessage(oldIndex.product, oldIndex.version, oldIndex.files!),
            oldIndex.signature, oldIndex.keyId);
        Require(HashFile(Path.Combine(stage, "source-inventory.json")) == j!.oldInventory, "Recovery origin changed.");
        // The staged new files are not required to match on disk here, only the inventory's
        // signature and its hash from the journal.
        Files newIndex = ReadInventory(Path.Combine(stage, "new"), false);
        Require(HashFile(Path.Combine(stage, "new", Inventory)) == j.newInventory, "Recovery destination changed.");
        HashSet<string> union = new(oldIndex.files!.Keys, StringComparer.OrdinalIgnoreCase);
        union.UnionWith(newIndex.files!.Keys);
        // Each journal entry must remove exactly one name from the union, with before and after
        // equal to the signed hashes. Together with the count, this makes the journal a one-to-one
        // copy of the two inventories.
        Require(j.changes!.Count == union.Count, "Recovery entry count changed.");
        foreach (Change c in j.changes)
        {
            string? before = null; string? after = null;
            oldIndex.files!.TryGetValue(c.name!, out before);
            newIndex.files!.TryGetValue(c.name!, out after);
            Require(union.Remove(c.name!) && c.before == before && c.after == after,
                "Recovery record does not match signed inventories.");
        }
        // Apply writes the inventory last, so a live inventory already equal to the new one means
        // the update committed.
        if (File.Exists(inventoryPath) && HashFile(inventoryPath) == j.newInventory) { Clean(root); return; }
        Require(File.Exists(inventoryPath) && HashFile(inventoryPath) == j.oldInventory,
            "App inventory changed; recovery files preserved.");
        // This first pass only checks; no file is changed unless every entry and every needed
        // backup passes.
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        foreach (Change c in j.changes)
        {
            string target = SafePath(root, c.name!);
            Require(names.Add(c.name!) && !c.name!.Equals(Inventory, StringComparison.OrdinalIgnoreCase) &&
                (c.before == null || IsHash(c.before)) && (c.after == null || IsHash(c.after)), "Invalid recovery entry.");
            string? current = File.Exists(target) ? HashFile(target) : null;
            // A file changed by someone else, matching neither state, stops recovery so that
            // change is kept.
            Require(current == c.before || current == c.after, "Changed app file preserved during recovery: " + c.name);
            if (c.before != null && current != c.before)
                Require(HashFile(SafePath(Path.Combine(stage, "old"), c.name!)) == c.before,
                    "Damaged app recovery copy.");
        }
        foreach (Change c in j.changes)
        {
            string target = SafePath(root, c.name!);
            if (!File.Exists(target) || HashFile(target) != c.before)
            {
                if (c.before == null)
                {
                    if (File.Exists(target))
                        File.Delete(target);
                }
                else
                {
                    AtomicCopy(SafePath(Path.Combine(stage, "old"), c.name!), target,
                        Path.Combine(stage, "restore.tmp"), c.before!);
                }
            }
        }
        File.WriteAllText(Path.Combine(stage, "finished"), "recovered");
        Clean(root);
    }
    /// <summary>
    /// before is null for a file new in this release; after is null for a file the release removes.
    /// </summary>
    internal sealed class Change
    {
        public string? name { get; set; }
        public string? before { get; set; }
        public string? after { get; set; }
    }
    internal sealed class Journal
    {
        public string? oldInventory { get; set; }
        public string? newInventory { get; set; }
        public List<Change>? changes { get; set; }
    }
    /// <summary>
    /// Installs the staged release. On failure after the journal is written, Recover undoes it and
    /// the exception is rethrown. afterWrite receives the running change count and then -1 once the
    /// inventory is committed.
    /// </summary>
    internal static void Apply(string root, Action<int>? afterWrite)
    {
        string stage = Stage(root);
        CheckStage(root);
        Require(!File.Exists(Path.Combine(stage, "journal.json")), "Recover the interrupted update first.");
        Release release = Read<Release>(Path.Combine(stage, "release.json"))!;
        Files oldInventory = ReadInventory(root, true);
        Files newInventory = ReadInventory(Path.Combine(stage, "new"), true);
        VerifyRelease(release);
        Require(release.version == newInventory.version && ParseVersion(newInventory.version) > ParseVersion(oldInventory.version),
            "Staged version mismatch.");
        Journal journal = new()
        {
            oldInventory = HashFile(Path.Combine(root, Inventory)),
            newInventory = HashFile(Path.Combine(stage, "new", Inventory)),
            changes = new List<Change>()
        };
        HashSet<string> union = new(oldInventory.files!.Keys, StringComparer.OrdinalIgnoreCase);
        union.UnionWith(newInventory.files!.Keys);
        // Sorting makes the journal order deterministic; Recover does not depend on that order.
        foreach (string name in union.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            string? before = null; string? after = null;
            oldInventory.files!.TryGetValue(name, out before); newInventory.files!.TryGetValue(name, out after);
            string target = SafePath(root, name);
            Require(before != null || (!File.Exists(target) && !Directory.Exists(target)),
                "New file conflicts with unrelated app data.");
            journal.changes!.Add(new Change { name = name, before = before, after = after });
            if (before != null)
            {
                string copy = SafePath(Path.Combine(stage, "old"), name);
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                // The backup is hash-checked against the signed value, so Recover can restore from
                // it.
                File.Copy(target, copy); Require(HashFile(copy) == before, "App changed during staging.");
            }
        }
        // Written under a temporary name and then moved, so journal.json only ever appears
        // complete.
        File.WriteAllText(Path.Combine(stage, "journal.tmp"), Json(journal));
        File.Move(Path.Combine(stage, "journal.tmp"), Path.Combine(stage, "journal.json"));
        try
        {
            int count = 0;
            foreach (Change c in journal.changes!)
            {
                string target = SafePath(root, c.name!);
                // Each file must still be in its old state just before it is replaced.
                Require((File.Exists(target) ? HashFile(target) : null) == c.before, "App changed during update.");
                if (c.after == null) File.Delete(target);
                else AtomicCopy(SafePath(Path.Combine(stage, "new"), c.name!), target,
                    Path.Combine(stage, "replace.tmp"), c.after!);
                afterWrite?.Invoke(++count);
            }
            Require(HashFile(Path.Combine(root, Inventory)) == journal.oldInventory, "App inventory changed during update.");
            // The inventory is written last. Its hash is the commit point that Recover and Startup
            // test.
            AtomicCopy(Path.Combine(stage, "new", Inventory), Path.Combine(root, Inventory),
                Path.Combine(stage, "commit.tmp"), journal.newInventory!);
            afterWrite?.Invoke(-1);
        }
        catch { Recover(root); throw; }
        File.WriteAllText(Path.Combine(stage, "finished"), "committed");
        Clean(root);
    }
    /// <summary>
    /// Verifies the staged helper against the signed source inventory and saves the restart
    /// options. It passes the process id and start time, so the helper waits only for this process
    /// even if the id is reused.
    /// </summary>
    internal static void Launch(string root, bool recover, string? output = null, bool minimized = false)
    {
        CheckStage(root);
        Process p = Process.GetCurrentProcess();
        string helper = Path.Combine(Stage(root), HelperExe);
        Require(File.Exists(helper), "Update helper is missing. Extract a fresh package.");
        VerifyHelper(root, helper);
        File.WriteAllText(Path.Combine(Stage(root), "restart.json"),
            Json(new RestartOptions { output = output, minimized = minimized }));
        string args = (recover ? "--recover-app-update " : "--apply-app-update ") + p.Id + " " +
            p.StartTime.ToUniversalTime().Ticks;
        Process.Start(new ProcessStartInfo(helper, args) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = root });
    }
    internal sealed class RestartOptions { public string? output { get; set; } public bool minimized { get; set; } }
    /// <summary>
    /// Returns true only when it started the helper, in recover mode after an interrupted install
    /// or in apply mode for a staged newer release. A finished marker, a journal whose commit
    /// already happened, or a stale stage all lead to Clean.
    /// </summary>
    internal static bool Startup(string root, string? output = null, bool minimized = false)
    {
        if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) return false;
        if (!Directory.Exists(Stage(root))) return false;
        CheckStage(root);
        string journal = Path.Combine(Stage(root), "journal.json");
        if (File.Exists(Path.Combine(Stage(root), "finished"))) { Clean(root); return false; }
        if (File.Exists(journal))
        {
            Journal j = Read<Journal>(journal)!;
            if (HashFile(SafePath(root, Inventory)) != j.newInventory) { Launch(root, true, output, minimized); return true; }
        }
        else if (File.Exists(Path.Combine(Stage(root), "release.json")) && File.Exists(Path.Combine(Stage(root), HelperExe)))
        {
            Release r = Read<Release>(Path.Combine(Stage(root), "release.json"))!;
            VerifyRelease(r);
            if (ParseVersion(r.version) > ParseVersion(ReadInventory(root, true).version)) { Launch(root, false, output, minimized); return true; }
        }
        Clean(root);
        return false;
    }
    /// <summary>
    /// Entry point for the helper process. It must run from inside the staging folder, whose parent
    /// is the app root.
    /// </summary>
    internal static int Helper(string[] args)
    {
        Require(!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator),
            "Run automatic updates without administrator rights.");
        Require(args.Length == 3 && (args[0] == "--apply-app-update" || args[0] == "--recover-app-update"), "Invalid updater arguments.");
        string stage = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        Require(Path.GetFileName(stage) == StageName, "Run the app normally to update it.");
        string root = Directory.GetParent(stage)!.FullName;
        CheckStage(root);
        VerifyHelper(root, Path.Combine(stage, HelperExe));
        int pid = int.Parse(args[1]);
        long ticks = long.Parse(args[2]);
        RestartOptions options = Read<RestartOptions>(Path.Combine(stage, "restart.json"))!;
        // GetProcessById throws ArgumentException when the process is gone, which counts as
        // already exited.
        try { using Process p = Process.GetProcessById(pid); if (p.StartTime.ToUniversalTime().Ticks == ticks) Require(p.WaitForExit(30000), "Close the previous app window to finish updating."); }
        catch (ArgumentException) { }
        using (Gate? gate = Enter(root))
        {
            Require(gate != null, "Another app window is open; update postponed.");
            // A failure with no journal left nothing changed. The "not applied" marker makes the
            // next Startup clean up rather than launch the helper again.
            try { if (args[0] == "--recover-app-update") Recover(root); else Apply(root, null); }
            catch { if (Directory.Exists(stage) && !File.Exists(Path.Combine(stage, "journal.json"))) File.WriteAllText(Path.Combine(stage, "finished"), "not applied"); throw; }
        }
        ProcessStartInfo app = new(Path.Combine(root, Exe)) { UseShellExecute = false, WorkingDirectory = root };
        if (!string.IsNullOrEmpty(options.output)) { app.ArgumentList.Add("--output"); app.ArgumentList.Add(options.output); }
        if (options.minimized) app.ArgumentList.Add("--minimized");
        Process.Start(app);
        return 0;
    }
    /// <summary>
    /// Each helper file in the helper's own folder must hash to the value in the signed source
    /// inventory saved by Prepare.
    /// </summary>
    private static void VerifyHelper(string root, string helper)
    {
        Files original = Read<Files>(Path.Combine(Stage(root), "source-inventory.json"))!;
        Require(original != null && original.product == Product && original.schema == 1, "Invalid updater origin.");
        ReleaseTrust.Verify(ReleaseTrust.InventoryMessage(original!.product, original.version, original.files!),
            original.signature, original.keyId);
        foreach (string name in HelperFiles)
            Require(original.files!.ContainsKey(name) && HashFile(SafePath(Path.GetDirectoryName(helper)!, name)) == original.files![name],
                "Updater helper changed; replacement stopped.");
    }
}
