// Example host: plays the library's caller (the IServiceResolver) and the ASP.NET Core host.
using Microsoft.Extensions.Primitives;
using Moonlit.ServiceDiscovery.Abstractions;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers();
builder.Services.AddHttpContextAccessor();
// Resolved lists come from configuration entries of the form "ip:port" under Services:{name}.
builder.Services.AddSingleton<IServiceResolver, ConfigServiceResolver>();
builder.Services.AddSingleton<IServiceDiscovery, ServiceDiscoveryImpl>();
// The token delegate reads the Authorization header of the current incoming request; it yields
// null when there is no HttpContext, as outside a request.
builder.Services.AddHttpClient("services").AddHttpMessageHandler(sp => new ServiceDiscoveryDelegatingHandler(
    sp.GetRequiredService<IServiceDiscovery>(), sp.GetRequiredService<ILoggerFactory>(),
    () => Task.FromResult<StringValues?>(
        sp.GetRequiredService<IHttpContextAccessor>().HttpContext?.Request.Headers.Authorization)));

var app = builder.Build();
app.MapControllers();
// The URL's host is a service name, not a real host, so it resolves only through the "services"
// client's handler. The incoming query string, which includes its leading "?" when present, is
// passed on unchanged.
app.MapGet("/call/{service}/{**path}", (string service, string? path, HttpContext context, IHttpClientFactory clients) =>
    clients.CreateClient("services").GetStringAsync($"http://{service}/{path}{context.Request.QueryString}"));
app.Run();

/// <summary>
/// Resolves a service name to the "ip:port" entries under configuration's Services:{name}.
/// </summary>
class ConfigServiceResolver(IConfiguration configuration) : IServiceResolver
{
    /// <inheritdoc />
    public Task<List<ServiceDiscoveryEntity>> Resolve(string serviceName) => Task.FromResult(
        configuration.GetSection($"Services:{serviceName}").GetChildren()
            .Select(entry => entry.Value!.Split(':'))
            .Select(parts => new ServiceDiscoveryEntity { IP = parts[0], Port = int.Parse(parts[1]) })
            .ToList());
}
