namespace Moonlit.ServiceDiscovery.Abstractions;

/// <summary>
/// 服务发现
/// </summary>
public interface IServiceDiscovery
{
    /// <summary>
    /// 解析
    /// </summary>
    /// <param name="serviceName"></param>
    /// <returns></returns>
    Task<List<ServiceDiscoveryEntity>> Resolve(string serviceName);

    /// <summary>
    /// 更新
    /// </summary>
    /// <param name="serviceName"></param>
    /// <param name="serviceEntries"></param>
    void Update(string serviceName, List<ServiceDiscoveryEntity> serviceEntries);
}
