using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using BririFen.Models;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Core.Clusters;

namespace BririFen.Services;

/// <summary>
/// One driver client per saved connection, keyed by its id, and the error texts shown for
/// driver failures. A client whose connection changed (its fingerprint) is replaced.
/// </summary>
public static class MongoClients
{
    static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(10);
    static readonly ConcurrentDictionary<string, (string Fingerprint, MongoClient Client)> Clients = new();
    static readonly ConcurrentDictionary<string, int> Leases = new();

    public static IMongoClient Get(SavedConnection connection)
    {
        var fp = Fingerprint(connection);
        if (Clients.TryGetValue(connection.Id, out var hit) && hit.Fingerprint == fp) return hit.Client;
        var client = Create(CreateSettings(connection, DefaultConnectTimeout));
        Clients[connection.Id] = (fp, client);
        if (hit.Client is not null && !Leases.ContainsKey(connection.Id)) hit.Client.Dispose();
        return client;
    }

    public static IMongoClient? TryGetExisting(string id) => Clients.TryGetValue(id, out var hit) ? hit.Client : null;

    /// <summary>Closes the client of a connection, unless a running job holds a lease on it.</summary>
    public static void Release(string id)
    {
        if (Leases.ContainsKey(id)) return;
        if (Clients.TryRemove(id, out var hit)) hit.Client.Dispose();
        SshTunnels.Close(id);
    }

    /// <summary>Keeps the clients of these connections open until the lease is disposed.</summary>
    public static IDisposable Lease(IEnumerable<string> ids)
    {
        var held = ids.Distinct().ToList();
        foreach (var id in held) Leases.AddOrUpdate(id, 1, (_, n) => n + 1);
        return new LeaseHandle(held);
    }

    sealed class LeaseHandle(List<string> ids) : IDisposable
    {
        int _disposed;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
            foreach (var id in ids)
                if (Leases.AddOrUpdate(id, 0, (_, n) => n - 1) <= 0) Leases.TryRemove(id, out _);
        }
    }

    public static MongoClientSettings CreateSettings(SavedConnection connection, TimeSpan connectTimeout)
    {
        var settings = MongoClientSettings.FromConnectionString(connection.ConnectionString);
        settings.ConnectTimeout = connectTimeout;
        settings.ServerSelectionTimeout = connectTimeout;
        settings.ApplicationName = "BririFen";
        if (connection.UsesSsh) SshTunnels.Apply(connection, settings);
        return settings;
    }

    public static MongoClient Create(MongoClientSettings settings, TimeSpan? connectTimeout = null)
    {
        if (connectTimeout is { } timeout)
        {
            settings = settings.Clone();
            settings.ConnectTimeout = timeout;
            settings.ServerSelectionTimeout = timeout;
        }
        return new MongoClient(settings);
    }

    /// <summary>Connects with a fresh client and returns how many databases the server lists.</summary>
    public static async Task<int> TestAsync(SavedConnection connection)
    {
        try
        {
            using var client = Create(CreateSettings(connection, TimeSpan.FromSeconds(8)));
            var names = await MongoMetadata.ListDatabaseNamesAsync(client, MongoUrl.Create(connection.ConnectionString).DatabaseName);
            return names.Count;
        }
        finally
        {
            // The test's tunnel, if any, belongs to the test's client alone.
            SshTunnels.Close(connection.Id);
        }
    }

    /// <summary>Whatever changes how the client connects; a changed fingerprint means a new client.</summary>
    public static string Fingerprint(SavedConnection c)
    {
        var text = string.Join("\n", c.ConnectionString, c.UsesSsh, c.SshHost, c.SshPort, c.SshUser, c.SshPassword, c.SshKeyFile, c.SelectedHost);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    public static bool IsAuthenticationFailure(Exception ex) => ex switch
    {
        MongoAuthenticationException => true,
        MongoCommandException { Code: 18 or 13 } => true,
        MongoConnectionException { InnerException: { } inner } => IsAuthenticationFailure(inner),
        TimeoutException t when t.Message.Contains("MongoAuthenticationException") => true,
        _ => ex.InnerException is { } i && IsAuthenticationFailure(i),
    };

    /// <summary>A short text for a driver failure, the server list for a selection timeout.</summary>
    public static string DescribeError(Exception ex)
    {
        if (ex is AggregateException { InnerExceptions.Count: 1 } agg) return DescribeError(agg.InnerExceptions[0]);
        if (IsAuthenticationFailure(ex)) return "Authentication failed: check the user name, password and authentication database.";
        return ex switch
        {
            SshTunnelException ssh => "SSH tunnel: " + ssh.Message,
            MongoCommandException cmd => $"{cmd.ErrorMessage} (code {cmd.Code}{(cmd.CodeName is { Length: > 0 } n ? ", " + n : "")})",
            MongoWriteException w => w.WriteError?.Message ?? w.Message,
            TimeoutException t when t.Message.Contains("selecting a server") =>
                "The server did not answer in time. " + FirstServerError(t.Message),
            MongoConfigurationException cfg => "The connection string is not valid: " + cfg.Message,
            _ => ex.Message,
        };
    }

    static string FirstServerError(string message)
    {
        // The driver packs the cluster description into the message; its first exception is the reason.
        var at = message.IndexOf("HeartbeatException", StringComparison.Ordinal);
        if (at < 0) return "";
        var inner = message.IndexOf("---> ", at, StringComparison.Ordinal);
        if (inner < 0) return "";
        var end = message.IndexOfAny(['\n', '"'], inner);
        return message[(inner + 5)..(end < 0 ? message.Length : end)].Trim();
    }

    /// <summary>One line per server of the cluster: endpoint, type, and the heartbeat error if any.</summary>
    public static string DescribeServers(ClusterDescription cluster, string separator) =>
        string.Join(separator, cluster.Servers.Select(s =>
        {
            var endpoint = s.EndPoint is System.Net.DnsEndPoint dns ? $"{dns.Host}:{dns.Port}" : s.EndPoint.ToString();
            return s.HeartbeatException is { } error
                ? $"{endpoint}: {error.InnerException?.Message ?? error.Message}"
                : $"{endpoint}: {s.Type}";
        }));
}
