// Stand-in for the framework's MoonlitFaultException, which no registry serves: carries its message and inner exception.
namespace Moonlit;

/// <summary>
/// A fault raised by the library, such as a service name that resolves to no instance.
/// </summary>
public class MoonlitFaultException : Exception
{
    /// <param name="message"></param>
    /// <param name="code">Unused here; the library passes null.</param>
    /// <param name="innerException"></param>
    public MoonlitFaultException(string message, string? code, Exception? innerException)
        : base(message, innerException)
    {
    }
}
