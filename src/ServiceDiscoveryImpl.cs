/*
 * Keeps a case-insensitive, in-memory map from service name to its instance list. The first
 * Resolve for a name asks IServiceResolver and stores the answer through Update. Later calls
 * return the stored list until Update replaces it. The map is never emptied or expired here.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Moonlit.DependencyInjection;

namespace Moonlit.ServiceDiscovery.Abstractions;

/// <summary>
/// 服务发现
/// </summary>
public class ServiceDiscoveryImpl : IServiceDiscovery, ISingletonDependency, IDisposable
{
    private readonly IServiceResolver _serviceResolver;
    private readonly ILogger _logger;

    /// <summary>
    /// Because of OrdinalIgnoreCase, "Orders" and "orders" share one entry.
    /// </summary>
    private ConcurrentDictionary<string, List<ServiceDiscoveryEntity>> _services =
        new(StringComparer.OrdinalIgnoreCase);


    /// <param name="serviceResolver"></param>
    /// <param name="loggerFactory"></param>
    public ServiceDiscoveryImpl(IServiceResolver serviceResolver, ILoggerFactory loggerFactory)
    {
        _serviceResolver = serviceResolver;
        _logger = loggerFactory.CreateLogger("ServiceDiscovery");
    }

    /// <summary>
    /// 获取 服务名称
    /// </summary>
    public List<string> ServiceNames => _services.Keys.ToList();

    /// <inheritdoc />
    public async Task<List<ServiceDiscoveryEntity>> Resolve(string serviceName)
    {
        // Returns the stored list object itself, so callers see the same instance.
        if (_services.TryGetValue(serviceName, out var entities)) return entities;

        // Two concurrent first calls for one name can both reach the resolver; the later Update
        // wins.
        entities = await _serviceResolver.Resolve(serviceName);
        Update(serviceName, entities);
        var addresses = string.Join(",", entities.Select(x => x.IP + ":" + x.Port));
        _logger.LogDebug("Update services: " + serviceName + " " + addresses);
        return entities;
    }

    /// <summary>
    /// 更新 服务
    /// </summary>
    /// <param name="serviceName"></param>
    /// <param name="serviceEntries"></param>
    public void Update(string serviceName, List<ServiceDiscoveryEntity> serviceEntries)
    {
        // Stores the given list whether or not the name already exists, replacing any earlier
        // list.
        _services.AddOrUpdate(serviceName, _ => serviceEntries, (k, v) => serviceEntries);
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
    }
}
