/*
 * Tests the update check with no network. Answer is an HttpMessageHandler that records the request
 * it gets and replies with a fixed status and body. The tests cover version parsing, manifest
 * parsing with its schema and size limits, the once-a-day IsDue rule, and the request and download
 * URL that CheckAsync produces.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Revv;
using Xunit;

public class UpdateTests
{
    sealed class Answer : HttpMessageHandler
    {
        readonly HttpStatusCode status;
        readonly string body;
        /// <summary>
        /// Filled in by SendAsync so a test can read the URL and headers that CheckAsync sent.
        /// </summary>
        public HttpRequestMessage Request;
        public Answer(HttpStatusCode status, string body) { this.status = status; this.body = body; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
        }
    }

    [Fact]
    public void ParseVersion_takes_only_three_plain_numbers()
    {
        Assert.Equal(new Version(1, 10, 0), UpdateService.ParseVersion("1.10.0"));
        // A fourth part, a leading zero and null each throw InvalidDataException.
        foreach (string bad in new[] { "1.2.3.4", "01.2.3", null })
            Assert.Throws<InvalidDataException>(() => UpdateService.ParseVersion(bad));
    }

    [Fact]
    public void Parse_refuses_other_schemas_and_large_bodies()
    {
        Assert.Equal("2.0.1", UpdateService.Parse("{\"schema\":1,\"version\":\"2.0.1\"}").VersionText);
        Assert.Throws<InvalidDataException>(() => UpdateService.Parse("{\"schema\":2,\"version\":\"2.0.1\"}"));
        // 8200 x's push the body past the accepted size even though the JSON is valid and uses
        // schema 1.
        Assert.Throws<InvalidDataException>(() => UpdateService.Parse("{\"schema\":1,\"version\":\"2.0.1\",\"notes\":\"" + new string('x', 8200) + "\"}"));
    }

    [Fact]
    public void IsDue_once_a_day_unless_switched_off()
    {
        // A fixed UTC time, so every case is measured against the same now.
        DateTime now = new DateTime(2026, 12, 10, 12, 0, 0, DateTimeKind.Utc);
        Assert.False(UpdateService.IsDue(new AppState { AutoCheckUpdates = false }, now));
        Assert.True(UpdateService.IsDue(new AppState(), now));
        // Exactly 23 hours since the last check is not due, while 24 hours is due. A last check in
        // the future counts as due, and a default AppState with no last check is due unless
        // AutoCheckUpdates is false.
        Assert.False(UpdateService.IsDue(new AppState { LastUpdateCheckUtc = now.AddHours(-23) }, now));
        Assert.True(UpdateService.IsDue(new AppState { LastUpdateCheckUtc = now.AddHours(-24) }, now));
        Assert.True(UpdateService.IsDue(new AppState { LastUpdateCheckUtc = now.AddHours(1) }, now));
    }

    [Fact]
    public async Task CheckAsync_reads_the_manifest_as_this_version()
    {
        var answer = new Answer(HttpStatusCode.OK, "{\"schema\":1,\"version\":\"1.1.2\"}");
        UpdateRelease release = await UpdateService.CheckAsync(answer);

        // Version 1.1.2 in the manifest is newer than the running version, which the User-Agent
        // below shows as 1.1.1.
        Assert.True(release.Version > UpdateService.CurrentVersion);
        Assert.Equal(UpdateService.ManifestUrl, answer.Request.RequestUri.ToString());
        Assert.Equal("Revv/1.1.1", answer.Request.Headers.UserAgent.ToString());
        // The download URL is built from the manifest's version, used both as a folder name and in
        // the installer file name.
        Assert.EndsWith("/1.1.2/Revv-Setup-1.1.2.exe", release.DownloadUrl);
    }

    [Fact]
    public async Task CheckAsync_fails_on_an_error_or_a_large_body()
    {
        await Assert.ThrowsAsync<HttpRequestException>(() => UpdateService.CheckAsync(new Answer(HttpStatusCode.InternalServerError, "")));
        // A 500 response surfaces as HttpRequestException. A 9000-character body with status OK is
        // refused with InvalidDataException, the same exception as a bad manifest.
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.CheckAsync(new Answer(HttpStatusCode.OK, new string(' ', 9000))));
    }
}
