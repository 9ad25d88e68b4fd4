/*
 * A sealed exception type that carries a message and, optionally, the exception that caused it.
 */
using Renci.SshNet;

namespace BririFen.Services;

public sealed class SshTunnelException : Exception
{
    public SshTunnelException(string message, Exception? inner = null) : base(message, inner) { }
}
