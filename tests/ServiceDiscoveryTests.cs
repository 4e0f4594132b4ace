/*
 * Tests the service-name cache and the delegating handler without a network. A Resolver that
 * counts its calls answers name lookups, and a Recorder inner handler captures each outgoing
 * request and answers with an empty response. Client joins them into one pipeline with a fixed
 * token, while the health test starts the example host in memory.
 */
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Primitives;
using Moonlit.ServiceDiscovery.Abstractions;
using Xunit;

namespace Moonlit.ServiceDiscovery.Tests;

public class ServiceDiscoveryTests
{
    private static ServiceDiscoveryEntity Entity(string ip, int port) => new() { IP = ip, Port = port };

    /// <summary>
    /// Setting the recorder as InnerHandler makes every send end there, so tests can inspect the
    /// rewritten request. A null token makes the delegate yield null.
    /// </summary>
    private static (HttpMessageInvoker, Recorder) Client(Resolver resolver, StringValues? token = null)
    {
        var recorder = new Recorder();
        var discovery = new ServiceDiscoveryImpl(resolver, NullLoggerFactory.Instance);
        var handler = new ServiceDiscoveryDelegatingHandler(discovery, NullLoggerFactory.Instance,
            () => Task.FromResult(token)) { InnerHandler = recorder };
        return (new HttpMessageInvoker(handler), recorder);
    }

    [Fact]
    public async Task Health_AnswersOk()
    {
        // Starts the example program in memory, so the health route comes from whatever the host
        // maps.
        using var factory = new WebApplicationFactory<Program>();
        var response = await factory.CreateClient().GetAsync("/actuator/health");
        Assert.Equal(200, (int)response.StatusCode);
        Assert.Equal("OK", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Resolve_AsksResolverOncePerNameInAnyCase()
    {
        var resolver = new Resolver(Entity("127.0.0.1", 8080));
        var discovery = new ServiceDiscoveryImpl(resolver, NullLoggerFactory.Instance);
        var first = await discovery.Resolve("orders");
        // "ORDERS" must return the very list cached for "orders". ServiceNames keeps the name as
        // first given, not as later asked.
        Assert.Same(first, await discovery.Resolve("ORDERS"));
        Assert.Equal(1, resolver.Calls);
        Assert.Equal(["orders"], discovery.ServiceNames);
    }

    [Fact]
    public async Task Update_ReplacesListWithoutAskingResolver()
    {
        var resolver = new Resolver(Entity("127.0.0.1", 8080));
        var discovery = new ServiceDiscoveryImpl(resolver, NullLoggerFactory.Instance);
        await discovery.Resolve("orders");
        var entries = new List<ServiceDiscoveryEntity> { Entity("127.0.0.2", 8081) };
        // The test expects Update to store the caller's list itself, with no call to the resolver.
        discovery.Update("orders", entries);
        Assert.Same(entries, await discovery.Resolve("orders"));
        Assert.Equal(1, resolver.Calls);
    }

    [Fact]
    public async Task Send_GoesToResolvedInstanceAndRestoresUri()
    {
        var (client, recorder) = Client(new Resolver(Entity("127.0.0.1", 8080), Entity("127.0.0.2", 8081)));
        var request = new HttpRequestMessage(HttpMethod.Get, "http://orders:9999/a/b?c=1");
        // With two instances, forty sends give each a chance to be picked. The test expects both
        // to be hit, with path and query kept and port 9999 replaced.
        for (var i = 0; i < 40; i++) await client.SendAsync(request, default);
        Assert.Equal(["http://127.0.0.1:8080/a/b?c=1", "http://127.0.0.2:8081/a/b?c=1"],
            recorder.Uris.Select(uri => uri.ToString()).Distinct().Order());
        // After sending, the request must carry its original service-name URI again.
        Assert.Equal("http://orders:9999/a/b?c=1", request.RequestUri!.ToString());
    }

    [Fact]
    public async Task Send_ThrowsFaultForNameWithNoInstance()
    {
        // With no entities, every name resolves to an empty list, so the send must fail before it
        // reaches the recorder.
        var (client, recorder) = Client(new Resolver());
        var request = new HttpRequestMessage(HttpMethod.Get, "http://billing/a");
        var fault = await Assert.ThrowsAsync<MoonlitFaultException>(() => client.SendAsync(request, default));
        Assert.Contains("billing", fault.Message);
        Assert.Empty(recorder.Uris);
    }

    /// <summary>
    /// "scheme parameter" splits into both parts, and a lone word becomes the scheme. A null or
    /// empty token leaves the preset Basic header in place.
    /// </summary>
    [Theory]
    [InlineData("Bearer abc", "Bearer", "abc")]
    [InlineData("abc", "abc", null)]
    [InlineData(null, "Basic", "old")]
    [InlineData("", "Basic", "old")]
    public async Task Send_SetsAuthorizationFromToken(string? token, string scheme, string? parameter)
    {
        // The cast turns "" into an empty StringValues rather than null, which tests a separate
        // case.
        var (client, recorder) = Client(new Resolver(Entity("127.0.0.1", 8080)), token is null ? null : (StringValues?)token);
        var request = new HttpRequestMessage(HttpMethod.Get, "http://orders/a");
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", "old");
        await client.SendAsync(request, default);
        Assert.Equal(scheme, recorder.Authorization!.Scheme);
        Assert.Equal(parameter, recorder.Authorization.Parameter);
    }

    private sealed class Resolver(params ServiceDiscoveryEntity[] entities) : IServiceResolver
    {
        public int Calls;

        public Task<List<ServiceDiscoveryEntity>> Resolve(string serviceName)
        {
            Calls++;
            // ToList gives a new list on each call, so the Same assertions only pass if discovery
            // caches the first result.
            return Task.FromResult(entities.ToList());
        }
    }

    private sealed class Recorder : HttpMessageHandler
    {
        public List<Uri> Uris = [];
        public AuthenticationHeaderValue? Authorization;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Uris.Add(request.RequestUri!);
            // Only the last request's header is kept, which is enough for the single-send theory.
            Authorization = request.Headers.Authorization;
            return Task.FromResult(new HttpResponseMessage());
        }
    }
}
