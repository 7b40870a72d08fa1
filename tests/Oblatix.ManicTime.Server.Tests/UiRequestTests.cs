/*
 * Tests the UI request plumbing: the middleware that authenticates only request types that need
 * sign-in, the JSON output formatter, the NDJSON stream writer and the keyed async lock. The
 * assembly-level HostingStartup attribute lets a test server started with this assembly's name in
 * --hostingStartupAssemblies run UiRequestsController.Configure. That adds the test controller,
 * whose endpoint reports whether the middleware authenticated the caller. The two marker classes
 * differ only in their UiRequest access, and their class names are posted as request names.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Ui;
using Xunit;

[assembly: HostingStartup(typeof(Oblatix.ManicTime.Server.Tests.UiRequestsController))]

namespace Oblatix.ManicTime.Server.Tests;

[UiRequest]
public class SignedInTestRequest;

[UiRequest(UiRequestAccess.None)]
public class OpenTestRequest;

/// <summary>
/// A route as UI requests take it: controller "UiRequests", action "Post", a request name. The
/// server takes it in as a hosting startup.
/// </summary>
public class UiRequestsController : Controller, IHostingStartup
{
    /// <summary>
    /// AddApplicationPart is needed because MVC discovers controllers only in the application's own
    /// assemblies, not in this test assembly.
    /// </summary>
    public void Configure(IWebHostBuilder builder)
        => builder.ConfigureServices(services => services.AddControllers().AddApplicationPart(typeof(UiRequestsController).Assembly));

    /// <summary>
    /// Returns whether the request arrived authenticated, and the response body is serialized as a
    /// JSON boolean.
    /// </summary>
    [HttpPost("ui-api/uiRequests/{requestName}")]
    public bool Post(string requestName) => User.Identity?.IsAuthenticated == true;
}

public class UiRequestTests
{
    /// <summary>
    /// Counts FlushAsync calls, so the NDJSON test can check that the writer flushes after each
    /// item.
    /// </summary>
    private sealed class FlushCountingStream : MemoryStream
    {
        public int Flushes;

        public override Task FlushAsync(CancellationToken cancellationToken)
        {
            Flushes++;
            return base.FlushAsync(cancellationToken);
        }
    }

    [Fact]
    public async Task Middleware_AuthenticatesOnlyRequestsThatNeedSignIn()
    {
        await using var server = await TestServer.StartAsync(args: ["--hostingStartupAssemblies", typeof(UiRequestTests).Assembly.GetName().Name!]);
        async Task<bool> PostAsync(string name) => await (await server.Client.PostAsync("ui-api/uiRequests/" + name, null)).Content.ReadFromJsonAsync<bool>();

        // The default UiRequest access leads to authentication, while None access and a name that
        // matches no request type do not.
        Assert.True(await PostAsync(nameof(SignedInTestRequest)));
        Assert.False(await PostAsync(nameof(OpenTestRequest)));
        Assert.False(await PostAsync("UnknownRequest"));
    }

    [Fact]
    public async Task JsonOutputFormatter_WritesIndentedCamelCaseJsonOnly()
    {
        // A MemoryStream body lets the written bytes be read back afterwards.
        var http = new DefaultHttpContext { Response = { Body = new MemoryStream() } };
        OutputFormatterWriteContext Context(string? contentType) => new(http, (stream, encoding) => new StreamWriter(stream, encoding), typeof(object), new { UserName = "a" }) { ContentType = contentType };

        // The formatter refuses text/plain but accepts a context with no content type set.
        Assert.False(UiRequestJsonOutputFormatter.Default.CanWriteResult(Context("text/plain")));
        var context = Context(null);
        Assert.True(UiRequestJsonOutputFormatter.Default.CanWriteResult(context));
        await UiRequestJsonOutputFormatter.Default.WriteAsync(context);
        // Property names come out camelCased with two-space indentation; ReplaceLineEndings keeps
        // the check independent of the platform newline.
        Assert.Equal("{\n  \"userName\": \"a\"\n}", System.Text.Encoding.UTF8.GetString(((MemoryStream)http.Response.Body).ToArray()).ReplaceLineEndings("\n"));
        // The formatter shares the single UiRequestJsonOptions.Default instance rather than
        // holding its own options.
        Assert.Same(UiRequestJsonOptions.Default, UiRequestJsonOutputFormatter.Default.SerializerOptions);
    }

    [Fact]
    public async Task NdJsonWriter_WritesAndFlushesALinePerItem()
    {
        var stream = new FlushCountingStream();
        await new[] { new { Name = "a", Count = 1 }, new { Name = "b", Count = 2 } }.ToAsyncEnumerable().WriteToNdJsonStreamAsync(stream);
        // Each item becomes one compact camelCase JSON object followed by a newline.
        Assert.Equal("{\"name\":\"a\",\"count\":1}\n{\"name\":\"b\",\"count\":2}\n", System.Text.Encoding.UTF8.GetString(stream.ToArray()));
        // Two items give two flushes, one per line.
        Assert.Equal(2, stream.Flushes);
    }

    [Fact]
    public async Task AsyncLockWithKey_SerializesOneKeyOnly()
    {
        var locks = new AsyncLockWithKey(true);
        var first = await locks.LockAsync("a", CancellationToken.None);
        var sameKey = locks.LockAsync("a", CancellationToken.None);
        var otherKey = locks.LockAsync("b", CancellationToken.None);
        // A different key is granted at once, even while "a" is held.
        Assert.True(otherKey.IsCompletedSuccessfully);
        // The delay gives a wrongly released same-key waiter time to complete before the check.
        await Task.Delay(50);
        Assert.False(sameKey.IsCompleted);
        // Releasing the first holder lets the waiting same-key request through; the five-second
        // timeout keeps a stuck lock from hanging the test.
        first.Dispose();
        (await sameKey.WaitAsync(TimeSpan.FromSeconds(5))).Dispose();
        (await otherKey).Dispose();
    }
}
