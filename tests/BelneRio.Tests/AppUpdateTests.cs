using System.Net.Http;
using System.Text;

namespace BelneRio.Tests;

/// <summary>
/// No key is made or used to sign here, so every feed and inventory below fails the signature
/// check, as any does without the release key.
/// </summary>
public class AppUpdateTests
{
    /// <summary>
    /// Any 64 hex digits pass the form check for a SHA-256 digest. Feed(Hash) also uses this value
    /// as a key id that no trusted key has.
    /// </summary>
    const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    /// <summary>
    /// "AAAA" is valid base64 but signs nothing, so a feed naming the own key id gets past the key
    /// lookup and fails at verification.
    /// </summary>
    static byte[] Feed(string keyId) => Encoding.UTF8.GetBytes(
        $$"""{"signature":"AAAA","keyId":"{{keyId}}","schema":1,"product":"MIRINOR-Stream-Feeder","version":"9.0.0","sha256":"{{Hash}}","size":100}""");

    [Theory]
    [InlineData("1.2.3", "1.2.3.0")]
    [InlineData("0.0.0", "0.0.0.0")]
    [InlineData("99999.0.1", "99999.0.1.0")]
    public void ParseVersionTakesThreePartsAndForcesTheRevisionToZero(string text, string version) =>
        Assert.Equal(new Version(version), AppUpdate.ParseVersion(text));

    [Theory]
    [InlineData(null)]
    [InlineData("1.2")]
    [InlineData("1.2.3.4")]
    [InlineData("01.2.3")]
    [InlineData("100000.0.0")]
    [InlineData("1.2.3\n")]
    [InlineData("-1.2.3")]
    public void ParseVersionRefusesOtherForms(string? text) =>
        Assert.Throws<InvalidDataException>(() => AppUpdate.ParseVersion(text));

    [Fact]
    public void ParseReleaseRefusesUnsignedAndForeignKeyedFeeds()
    {
        // The key id is the digest of the public key's XML, so this id passes the lookup and only
        // the signature is left to fail.
        var ownKeyId = ReleaseTrust.Digest(Encoding.UTF8.GetBytes(ReleasePublicKey.Xml));
        Assert.Contains("untrusted key", Assert.Throws<InvalidDataException>(() => AppUpdate.ParseRelease(Feed(Hash))).Message);
        Assert.Contains("verification failed", Assert.Throws<InvalidDataException>(() => AppUpdate.ParseRelease(Feed(ownKeyId))).Message);
    }

    [Fact]
    public void InventoryMessageIsInOrdinalOrderAndRefusesBadEntries()
    {
        // Ordinal order compares code points, so "B" (0x42) sorts before "a" (0x61) and "b".
        var message = Encoding.UTF8.GetString(ReleaseTrust.InventoryMessage("P", "1.0.0", new Dictionary<string, string> { ["b"] = Hash, ["B"] = Hash, ["a"] = Hash }));
        Assert.Equal($"BelneRio inventory v1\nP\n1.0.0\nB\0{Hash}\na\0{Hash}\nb\0{Hash}\n", message);
        // Each of these is refused: an empty set, a name holding a newline or NUL (the message's
        // separators), and a hash that is malformed or null.
        foreach (var files in new[]
        {
            new Dictionary<string, string>(),
            new Dictionary<string, string> { ["a\nb"] = Hash },
            new Dictionary<string, string> { ["a\0"] = Hash },
            new Dictionary<string, string> { ["a"] = "short" },
            new Dictionary<string, string> { ["a"] = null! },
        })
            Assert.Throws<InvalidDataException>(() => ReleaseTrust.InventoryMessage("P", "1.0.0", files));
    }

    [Fact]
    public async Task CheckReportsAnUnsignedFeedAndAFailedDownload()
    {
        var messages = new List<string>();
        bool launched = false;
        // The feed fails before any download, so the launcher must stay uncalled in both cases.
        Assert.False(await AppUpdate.CheckForUpdateAsync(TestEnvironment.Folder("app"), messages.Add, () => true, (_, _) => Feed(Hash), () => launched = true));
        Assert.Equal(new[] { "Checking for app updates...", "Update verification failed; current version kept." }, messages);
        messages.Clear();
        Assert.False(await AppUpdate.CheckForUpdateAsync(TestEnvironment.Folder("app"), messages.Add, () => true, (_, _) => throw new HttpRequestException("offline"), () => launched = true));
        Assert.Equal("App update unavailable; current version kept. Checks again next launch.", messages.Last());
        Assert.False(launched);
    }

    [Fact]
    public void TheGateAdmitsOneHolderAtATime()
    {
        var root = TestEnvironment.Folder("app");
        bool OtherThreadEnters()
        {
            bool entered = false;
            // Another thread makes a second holder. A null gate means entry was refused, and a
            // gate that is entered is released again on leaving.
            var thread = new Thread(() => { using var gate = AppUpdate.Enter(root); entered = gate != null; });
            thread.Start();
            thread.Join();
            return entered;
        }
        using (var gate = AppUpdate.Enter(root))
        {
            Assert.NotNull(gate);
            Assert.False(OtherThreadEnters());
        }
        // Leaving the using block released the gate, so the next holder gets in.
        Assert.True(OtherThreadEnters());
    }
}
