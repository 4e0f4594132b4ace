namespace Moonlit.ServiceDiscovery.Abstractions;

/// <summary>
/// 服务发现实体
/// </summary>
public class ServiceDiscoveryEntity
{
    /// <summary>
    /// IP
    /// </summary>
    public string IP { get; set; } = null!;

    /// <summary>
    /// 端口号
    /// </summary>
    public int Port { get; set; }
}
