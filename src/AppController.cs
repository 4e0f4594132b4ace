/*
 * Answers GET requests on /actuator/health with the fixed text OK.
 */
using Microsoft.AspNetCore.Mvc;

namespace Moonlit.ServiceDiscovery.Abstractions;

public class AppController
{
    [Route("/actuator/health")]
    [HttpGet]
    public string CheckHealth()
    {
        return "OK";
    }
}
