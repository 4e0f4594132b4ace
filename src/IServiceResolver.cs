namespace Moonlit.ServiceDiscovery.Abstractions;

/// <summary>
/// 服务发现
/// </summary>
public interface IServiceResolver
{
    /// <summary>
    /// 解析
    /// </summary>
    /// <param name="serviceName"></param>
    /// <returns></returns>
    Task<List<ServiceDiscoveryEntity>> Resolve(string serviceName);
}
