// Stand-in for the framework's ISingletonDependency, which no registry serves: a marker with no members.
namespace Moonlit.DependencyInjection;

/// <summary>
/// Marks a service that lives once for the whole application.
/// </summary>
public interface ISingletonDependency
{
}
