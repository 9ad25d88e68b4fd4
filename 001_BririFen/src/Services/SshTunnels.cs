using System.Collections.Concurrent;
using BririFen.Models;
using MongoDB.Driver;
using MongoDB.Driver.Core.Configuration;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace BririFen.Services;

/// <summary>
/// SSH tunnels for the connections that use one: an SSH client per connection (id and
/// fingerprint) forwarding a local port on 127.0.0.1 to the MongoDB server, which the driver
/// then reaches directly through that port.
/// </summary>
public static class SshTunnels
{
    sealed record Tunnel(string Fingerprint, SshClient Client, ForwardedPortLocal Port) : IDisposable
    {
        public bool IsOpen => Client.IsConnected && Port.IsStarted;

        public void Dispose()
        {
            try { Port.Stop(); } catch (Exception) { /* a dropped session cannot stop its port cleanly */ }
            Client.Dispose();
        }
    }

    /// <summary>How a host key compares with the one saved for the connection.</summary>
    internal enum HostKeyVerdict { Known, Unknown, Changed }

    static readonly ConcurrentDictionary<string, Tunnel> Tunnels = new();
    static readonly object OpenLock = new();

    /// <summary>
    /// Hears of a host key that no saved connection knew yet (SSH host, port, fingerprint), from
    /// the thread that connected; the main window asks the user whether to keep it.
    /// </summary>
    public static Action<string, int, string>? UnknownHostKey { get; set; }

    /// <summary>Points the client settings at the local end of the connection's tunnel, opening it when needed.</summary>
    public static void Apply(SavedConnection connection, MongoClientSettings settings)
    {
        if (settings.Scheme == ConnectionStringScheme.MongoDBPlusSrv)
            throw new SshTunnelException("a mongodb+srv connection string cannot go through a tunnel; give the server as mongodb://host:port.");
        var target = settings.Servers.First();
        var port = Open(connection, target.Host, target.Port);
        settings.Servers = [new MongoServerAddress("127.0.0.1", port)];
        settings.DirectConnection = true;
    }

    /// <summary>Closes the tunnel of a connection, if one is open.</summary>
    public static void Close(string id)
    {
        if (Tunnels.TryRemove(id, out var tunnel)) tunnel.Dispose();
    }

    internal static HostKeyVerdict CheckHostKey(string savedFingerprint, string fingerprint) =>
        savedFingerprint.Length == 0 ? HostKeyVerdict.Unknown
        : savedFingerprint == fingerprint ? HostKeyVerdict.Known
        : HostKeyVerdict.Changed;

    static int Open(SavedConnection connection, string host, int port)
    {
        var fingerprint = MongoClients.Fingerprint(connection);
        // One tunnel per connection: two clients created at once must not both open one.
        lock (OpenLock)
        {
            if (Tunnels.TryGetValue(connection.Id, out var open))
            {
                if (open.Fingerprint == fingerprint && open.IsOpen) return (int)open.Port.BoundPort;
                Close(connection.Id);
            }
            var tunnel = Connect(connection, fingerprint, host, port);
            Tunnels[connection.Id] = tunnel;
            return (int)tunnel.Port.BoundPort;
        }
    }

    static Tunnel Connect(SavedConnection c, string fingerprint, string host, int port)
    {
        var methods = new List<AuthenticationMethod>();
        try
        {
            if (c.SshKeyFile.Length > 0)
            {
                // The password, when given with a key file, is the key's passphrase if it has one.
                var key = c.SshPassword.Length > 0 ? new PrivateKeyFile(c.SshKeyFile, c.SshPassword) : new PrivateKeyFile(c.SshKeyFile);
                methods.Add(new PrivateKeyAuthenticationMethod(c.SshUser, key));
            }
            if (c.SshPassword.Length > 0) methods.Add(new PasswordAuthenticationMethod(c.SshUser, c.SshPassword));
        }
        catch (Exception ex) when (ex is IOException or SshException or UnauthorizedAccessException or ArgumentException)
        {
            throw new SshTunnelException($"the key file {c.SshKeyFile} cannot be read: {ex.Message}", ex);
        }
        if (methods.Count == 0) throw new SshTunnelException("give a password or a private key file.");

        var client = new SshClient(new ConnectionInfo(c.SshHost, c.SshPort, c.SshUser, methods.ToArray()) { Timeout = TimeSpan.FromSeconds(10) });
        string? received = null;
        var verdict = HostKeyVerdict.Unknown;
        client.HostKeyReceived += (_, e) =>
        {
            received = "SHA256:" + e.FingerPrintSHA256;
            verdict = CheckHostKey(c.SshHostKey, received);
            e.CanTrust = verdict != HostKeyVerdict.Changed;
        };
        try
        {
            client.Connect();
            var forward = new ForwardedPortLocal("127.0.0.1", 0, host, (uint)port);
            client.AddForwardedPort(forward);
            forward.Start();
            if (verdict == HostKeyVerdict.Unknown && received is not null) UnknownHostKey?.Invoke(c.SshHost, c.SshPort, received);
            return new Tunnel(fingerprint, client, forward);
        }
        catch (Exception ex)
        {
            client.Dispose();
            if (verdict == HostKeyVerdict.Changed)
                throw new SshTunnelException($"the host key of {c.SshHost}:{c.SshPort} changed (now {received}, saved {c.SshHostKey}); the connection was refused.", ex);
            throw new SshTunnelException($"cannot connect to {c.SshUser}@{c.SshHost}:{c.SshPort}: {ex.Message}", ex);
        }
    }
}
