/*
 * Exercises GliderReferenceClient against a fake message handler that counts requests, so no
 * network is touched. GetAsync must parse a matched answer and cache it for a bounded time unless
 * the server sends no-store. It must also refuse a 204 status and oversized bodies, whether or not
 * their length is declared. Parse is tested on raw bytes for flap filtering, the name fallback,
 * the unknown status and a set of malformed answers. BuildAircraftUri is tested for the query it
 * builds from model, title, wingspan and flaps.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace BelneRio.Tests;

public class GliderReferenceClientTests
{
    /// <summary>
    /// A matched answer whose flap labels include keys 8 and 0, outside 1 to flapCount, which Parse
    /// must discard.
    /// </summary>
    const string Matched = """{"ok":true,"schemaVersion":1,"status":"matched","glider":{"gliderKey":"asg29-18","displayName":"ASG 29-18","vneTasKph":285,"maxWeightKg":600,"hasFlaps":true,"flapCount":7,"flapLabels":{"1":"-2","7":"L","8":"X","0":"Z"}}}""";
    /// <summary>
    /// The handler answers in place of the network, so nothing is ever sent to this address.
    /// </summary>
    static readonly Uri Address = new("http://127.0.0.1:9/api/GetGliderReference.php?type=ASG29_18m");

    /// <summary>
    /// Stands in for the HTTP transport: each request bumps Calls and returns a fresh response from
    /// answer, and the cache tests read that count.
    /// </summary>
    sealed class Handler(Func<HttpResponseMessage> answer) : HttpMessageHandler
    {
        public int Calls;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Calls++;
            return Task.FromResult(answer());
        }
    }

    /// <summary>
    /// Builds a JSON response that defaults to 200 with max-age=300; passing null for cacheControl
    /// leaves the header out.
    /// </summary>
    static HttpResponseMessage Answer(string body, string? cacheControl = "max-age=300", HttpStatusCode status = HttpStatusCode.OK)
    {
        var response = new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        if (cacheControl != null) response.Headers.CacheControl = CacheControlHeaderValue.Parse(cacheControl);
        return response;
    }

    [Fact]
    public async Task AMatchIsParsedAndCachedForItsLifetime()
    {
        // The server allows 600 seconds, yet Ttl comes out as 300, so the client keeps an answer
        // for no longer than that.
        var handler = new Handler(() => Answer(Matched, "max-age=600"));
        using var client = new GliderReferenceClient(handler);
        var result = await client.GetAsync(Address, CancellationToken.None);
        Assert.Equal(("matched", "ASG 29-18", 285d, 7), (result.Status, result.Metadata.DisplayName, result.Metadata.VneTasKph!.Value, result.Metadata.FlapCount!.Value));
        Assert.Equal(TimeSpan.FromSeconds(300), result.Ttl);
        // The second call returns the very same object from the cache, and the handler sees one
        // request only.
        Assert.Same(result, await client.GetAsync(Address, CancellationToken.None));
        Assert.Equal(1, handler.Calls);
    }

    [Fact]
    public async Task NoStoreAnswersAreNotCached()
    {
        // no-store forbids caching, so each of the two GetAsync calls reaches the handler.
        var handler = new Handler(() => Answer(Matched, "no-store"));
        using var client = new GliderReferenceClient(handler);
        await client.GetAsync(Address, CancellationToken.None);
        await client.GetAsync(Address, CancellationToken.None);
        Assert.Equal(2, handler.Calls);
    }

    [Fact]
    public async Task OtherStatusesAndOversizedBodiesAreRefused()
    {
        // 204 is a success code, but it is still refused with an HttpRequestException that names
        // the status.
        using var failing = new GliderReferenceClient(new Handler(() => Answer(Matched, status: HttpStatusCode.NoContent)));
        Assert.Contains("HTTP 204", (await Assert.ThrowsAsync<HttpRequestException>(() => failing.GetAsync(Address, CancellationToken.None))).Message);
        // StringContent declares its length, so this body of just over 70,000 bytes is refused as
        // InvalidDataException even though it would parse.
        using var declared = new GliderReferenceClient(new Handler(() => Answer(new string(' ', 70000) + Matched)));
        await Assert.ThrowsAsync<InvalidDataException>(() => declared.GetAsync(Address, CancellationToken.None));
        // Without a Content-Length the cap holds while reading.
        using var streamed = new GliderReferenceClient(new Handler(() => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new NoLengthStream(new byte[70000])) }));
        await Assert.ThrowsAsync<InvalidDataException>(() => streamed.GetAsync(Address, CancellationToken.None));
    }

    /// <summary>
    /// MemoryStream can report its length; turning off seeking stops StreamContent from computing a
    /// Content-Length, which forces the cap to be checked while reading.
    /// </summary>
    sealed class NoLengthStream(byte[] data) : MemoryStream(data)
    {
        public override bool CanSeek => false;
    }

    [Fact]
    public void ParseKeepsOnlyValidFlapsAndLabels()
    {
        // Of the labels 1, 7, 8 and 0, only 1 and 7 lie within the seven positions and survive.
        var metadata = GliderReferenceClient.Parse(Encoding.UTF8.GetBytes(Matched)).Metadata;
        Assert.Equal(new Dictionary<int, string> { [1] = "-2", [7] = "L" }, metadata.FlapLabels);
        // A flap count of 2.5 is discarded rather than rounded.
        var oddCount = GliderReferenceClient.Parse(Encoding.UTF8.GetBytes(Matched.Replace("\"flapCount\":7", "\"flapCount\":2.5"))).Metadata;
        Assert.Null(oddCount.FlapCount);
        // With no count, labels up to 256 stay.
        Assert.Equal(new[] { 1, 7, 8 }, oddCount.FlapLabels.Keys.OrderBy(key => key));
        // hasFlaps false clears the count even though the answer gives 7.
        Assert.Null(GliderReferenceClient.Parse(Encoding.UTF8.GetBytes(Matched.Replace("\"hasFlaps\":true", "\"hasFlaps\":false"))).Metadata.FlapCount);
        // Without a displayName, the gliderKey stands in as the name.
        Assert.Equal("asg29-18", GliderReferenceClient.Parse(Encoding.UTF8.GetBytes(Matched.Replace("\"displayName\":\"ASG 29-18\",", ""))).Metadata.DisplayName);
    }

    [Fact]
    public void ParseAcceptsAnUnknownAircraft()
    {
        // An unknown status needs no glider object and gets a 60-second lifetime.
        var result = GliderReferenceClient.Parse(Encoding.UTF8.GetBytes("""{"ok":true,"schemaVersion":1,"status":"unknown"}"""));
        Assert.Equal(("unknown", 60d), (result.Status, result.Ttl.TotalSeconds));
        Assert.Null(result.Metadata);
    }

    /// <summary>
    /// Each body breaks one rule: ok is false, schemaVersion is unsupported, matched comes without
    /// a glider, a glider lacks gliderKey, the root is not an object, schemaVersion is a string, or
    /// status is not a string.
    /// </summary>
    [Theory]
    [InlineData("""{"ok":false,"schemaVersion":1,"status":"unknown"}""")]
    [InlineData("""{"ok":true,"schemaVersion":2,"status":"matched"}""")]
    [InlineData("""{"ok":true,"schemaVersion":1,"status":"matched"}""")]
    [InlineData("""{"ok":true,"schemaVersion":1,"status":"matched","glider":{"displayName":"No key"}}""")]
    [InlineData("[]")]
    [InlineData("""{"ok":true,"schemaVersion":"1","status":"unknown"}""")]
    [InlineData("""{"ok":true,"schemaVersion":1,"status":1}""")]
    public void ParseRefusesInvalidAnswers(string body) =>
        Assert.Throws<InvalidDataException>(() => GliderReferenceClient.Parse(Encoding.UTF8.GetBytes(body)));

    [Fact]
    public void AircraftUriCarriesTypeWingspanAndClass()
    {
        // The base address comes from BELNERIO_REFERENCE_URL, which TestEnvironment sets.
        var expected = TestEnvironment.ReferenceUrl + "?type=ASG29_18m&wingMeters=18.04&competitionClass=18m%20flapped";
        // The model is trimmed and given an 18m suffix from 18.04 and the title is ignored; with
        // flaps the class becomes "18m flapped", escaped as %20 in the query.
        Assert.Equal(expected, GliderReferenceClient.BuildAircraftUri(" ASG29 ", "ASG 29 livery", 18.04, true).AbsoluteUri);
        // No model: the title is the type, with no wingspan suffix; no valid wingspan: no class.
        Assert.EndsWith("?type=LS8%20club", GliderReferenceClient.BuildAircraftUri("", "LS8 club", 0, false).AbsoluteUri);
        // With flaps unknown, the class is left out even though the wingspan is valid.
        Assert.EndsWith("?type=LS8_15m&wingMeters=15", GliderReferenceClient.BuildAircraftUri("LS8", null, 15, null).AbsoluteUri);
    }

    /// <summary>
    /// Missing or blank names, or a title that holds a control character, all give the same
    /// ArgumentException message.
    /// </summary>
    [Theory]
    [InlineData(null, null)]
    [InlineData("", " ")]
    [InlineData(null, "bad\u0001title")]
    public void AnInvalidIdentityIsRefused(string? model, string? title) =>
        Assert.Equal("Invalid aircraft identity.", Assert.Throws<ArgumentException>(() => GliderReferenceClient.BuildAircraftUri(model, title, 18, true)).Message);
}
