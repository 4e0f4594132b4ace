/*
 * Rewrites each outgoing HTTP request so that its host, taken as a service name, points at one
 * resolved instance's IP and port. It can also set an Authorization header from an optional token
 * callback. SendAsync looks up the address through IServiceDiscovery via LookupService and briefly
 * caches it in a private MemoryCache under a key built from the host. It then forwards the request
 * and always puts the original URI back afterwards.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace Moonlit.ServiceDiscovery.Abstractions;

/// <summary>
/// ServiceDiscoveryDelegatingHandler
/// </summary>
public class ServiceDiscoveryDelegatingHandler : DelegatingHandler
{
    /// <summary>
    /// Created by this handler itself, so each handler instance has its own address cache.
    /// </summary>
    private readonly IMemoryCache _memoryCache;
    private readonly IServiceDiscovery _serviceDiscovery;
    /// <summary>
    /// Optional callback that supplies the Authorization value; when it is null, no header is set.
    /// </summary>
    private readonly Func<Task<StringValues?>>? _token;
    private readonly ILogger<ServiceDiscoveryDelegatingHandler> _logger;

    /// <summary>
    /// ServiceDiscoveryDelegatingHandler
    /// </summary>
    /// <param name="serviceDiscovery"></param>
    /// <param name="loggerFactory"></param>
    /// <param name="token"></param>
    public ServiceDiscoveryDelegatingHandler(IServiceDiscovery serviceDiscovery, ILoggerFactory loggerFactory,
        Func<Task<StringValues?>>? token = null)
    {
        _logger = loggerFactory.CreateLogger<ServiceDiscoveryDelegatingHandler>();
        _serviceDiscovery = serviceDiscovery;
        _token = token;
        _memoryCache = new MemoryCache(new MemoryCacheOptions());
    }

    /// <summary>
    /// 发送消息
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var originalUri = request.RequestUri;
        var cacheKey = "service_consul_url_" + originalUri.Host;

        try
        {
            var token = _token != null ? await _token() : null;
            // A null or empty token leaves any existing Authorization header untouched.
            if (token.HasValue && token.ToString() != "")
            {
                var tokenText = token.ToString()!;
                // With "Bearer abc", the scheme is Bearer and the parameter is abc. Any part after
                // the second space is dropped. A single word becomes a scheme with no parameter.
                if (tokenText.Split(' ').Length > 1) 
                {
                    request.Headers.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue(tokenText.Split(' ')[0], tokenText.Split(' ')[1]);
                }
                else
                {
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(tokenText);
                }
            }

            if (_serviceDiscovery != null)
            {
                // 缓存解析出来的地址
                var host = await _memoryCache.GetOrCreateAsync(cacheKey, async entry =>
                {
                    // 2微秒
                    entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromMicroseconds(2);
                    return await LookupService(originalUri.Host);
                });

                request.RequestUri = new Uri($"{originalUri.Scheme}://{host}{originalUri.PathAndQuery}");
                _logger.LogDebug($"wrap url to {request.RequestUri}");
            }

            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Drops the cached address after any failure, including a failed lookup, so the next
            // request resolves again.
            _memoryCache.Remove(cacheKey);
            throw;
        }
        finally
        {
            // Restoring the URI lets the same request object carry the service name when it is
            // sent again, instead of a fixed address.
            request.RequestUri = originalUri;
        }
    }

    private async Task<String?> LookupService(string serviceName)
    {
        var entities = await _serviceDiscovery.Resolve(serviceName);
        if (entities is not null && entities.Any())
        {
            // Picks an instance uniformly at random. With 3 entries, Next(3) returns 0, 1 or 2.
            var instance = entities.ElementAt(new Random().Next(entities.Count()));
            return $"{instance.IP}:{instance.Port}";
        }

        // Reached when the resolver returns null or an empty list. The exception passes through
        // the cache call into SendAsync's catch.
        throw new MoonlitFaultException($"无法解析服务地址: {serviceName}", null, null);
    }
}
