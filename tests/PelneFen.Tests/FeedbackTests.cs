/*
 * Runs FeedbackService end to end against a FeedbackHttpServer on a free loopback port, with
 * Config/feedback.json pointing the service at that port before the service is built. The server
 * stores submissions under StoreFolder, which Stored reads back to match a result's id and
 * content. The three tests cover a stored submission, a server refusal, and an offline submission
 * that is cached and then resent when the next submission succeeds.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using FeedbackServer;
using PelneFen.Models;
using PelneFen.Services;
using Xunit;

namespace PelneFen.Tests;

/// <summary>
/// FeedbackService against the local feedback server (stubs/FeedbackServer). Config/feedback.json
/// and the Feedback folder are shared under the test bin folder, so these tests stay in one class,
/// which xunit runs one at a time.
/// </summary>
public class FeedbackTests
{
    /// <summary>
    /// A single folder named with a GUID is shared by all tests in this run; the unique titles from
    /// NewFeedback tell their records apart.
    /// </summary>
    private static readonly string StoreFolder = Path.Combine(Path.GetTempPath(), "PelneFen.Tests", "feedback-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Port 0 makes the OS pick a free port, and stopping the listener frees it for the server to
    /// bind.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Points FeedbackService at the port through Config/feedback.json.</summary>
    private static FeedbackService ServiceFor(int port)
    {
        var configDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config");
        Directory.CreateDirectory(configDir);
        // Rewritten on every call, so the service built next points at this port.
        File.WriteAllText(Path.Combine(configDir, "feedback.json"), $"{{\"baseUrl\": \"http://127.0.0.1:{port}/api/feedback\"}}");
        return new FeedbackService();
    }

    private static List<StoredFeedback> Stored() =>
        JsonSerializer.Deserialize<List<StoredFeedback>>(
            File.ReadAllText(Path.Combine(StoreFolder, FeedbackHttpServer.FileName)),
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase })!;

    /// <summary>
    /// The GUID in the title makes each feedback findable among all stored records.
    /// </summary>
    private static FeedbackModel NewFeedback(string description = "描述") =>
        new() { Type = "bug", Title = "标题-" + Guid.NewGuid().ToString("N"), Description = description };

    [Fact]
    public async Task SubmissionGetsTheServersIdIsStoredThereAndShowsInHistory()
    {
        var port = FreePort();
        using var server = FeedbackHttpServer.Start(port, StoreFolder);
        var service = ServiceFor(port);
        var feedback = NewFeedback();

        var result = await service.SubmitFeedbackAsync(feedback);

        Assert.True(result.Success, result.Message);
        Assert.NotNull(result.FeedbackId);
        // The server keeps the description as Content and assigns the id the result returned.
        var stored = Assert.Single(Stored(), f => f.Title == feedback.Title);
        Assert.Equal(result.FeedbackId, stored.Id);
        Assert.Equal("描述", stored.Content);
        Assert.Contains(service.GetFeedbackHistory(), h => h.Id == result.FeedbackId.ToString() && h.Title == feedback.Title);
    }

    [Fact]
    public async Task ServerRefusalGivesItsMessageAndIsNeitherCachedNorRecorded()
    {
        var port = FreePort();
        using var server = FeedbackHttpServer.Start(port, StoreFolder);
        var service = ServiceFor(port);
        var cachedBefore = service.GetOfflineCacheCount();
        // The server refuses an empty description with its own message, which must reach the
        // result unchanged.
        var feedback = NewFeedback(description: "");

        var result = await service.SubmitFeedbackAsync(feedback);

        Assert.False(result.Success);
        Assert.Equal("反馈内容不能为空", result.Message);
        Assert.Equal(cachedBefore, service.GetOfflineCacheCount());
        Assert.DoesNotContain(service.GetFeedbackHistory(), h => h.Title == feedback.Title);
    }

    [Fact]
    public async Task WithoutServerFeedbackIsCachedAndResentOnTheNextSuccess()
    {
        var port = FreePort();
        var offline = NewFeedback();

        // No server listens yet, so the submit fails and the feedback goes to the offline cache.
        var failed = await ServiceFor(port).SubmitFeedbackAsync(offline);

        Assert.False(failed.Success);
        // A new service instance still sees the cache, so the cache outlives the instance that
        // wrote it.
        Assert.True(ServiceFor(port).HasOfflineCache());

        using var server = FeedbackHttpServer.Start(port, StoreFolder);
        var service = ServiceFor(port);
        // This successful submission triggers the resend. Afterwards the cache is empty, and the
        // cached feedback is stored and shows in history under the server's id.
        var result = await service.SubmitFeedbackAsync(NewFeedback());

        Assert.True(result.Success, result.Message);
        Assert.Equal(0, service.GetOfflineCacheCount());
        var resent = Assert.Single(Stored(), f => f.Title == offline.Title);
        Assert.Contains(service.GetFeedbackHistory(), h => h.Id == resent.Id.ToString() && h.Title == offline.Title);
    }
}
