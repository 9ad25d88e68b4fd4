using System.Collections.Concurrent;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Avalonia.Controls;
using BririFen.Models;
using BririFen.ViewModels;
using BririFen.Views;
using MongoDB.Bson;
using MongoDB.Driver;

namespace BririFen.Services;

/// <summary>The shared store settings of the local settings the program runs on.</summary>
public static class SharedSettingsService
{
    public static SharedStoreSettings Current => ConnectionRepository.Current.Settings.Shared;
}

/// <summary>
/// The shared connection store opened with its team password. One document of the store's
/// collection, <c>{ _id: "store", salt, data }</c>, holds the connections as JSON encrypted with
/// AES-256-GCM under a key derived from the team password and the salt stored beside them.
/// </summary>
public sealed class SharedStoreClient
{
    static readonly FilterDefinition<BsonDocument> StoreDocument = Builders<BsonDocument>.Filter.Eq("_id", "store");
    static readonly ConcurrentDictionary<string, MongoClient> Clients = new();

    readonly IMongoCollection<BsonDocument> _collection;
    byte[] _salt;
    string _password;

    SharedStoreClient(IMongoCollection<BsonDocument> collection, byte[] salt, string password, IReadOnlyList<SavedConnection> connections)
    {
        _collection = collection;
        _salt = salt;
        _password = password;
        Connections = connections;
    }

    public IReadOnlyList<SavedConnection> Connections { get; private set; }

    /// <summary>
    /// Reads the store with the team password; an empty store is initialized with it. A password
    /// that does not open the store throws WrongPasswordException.
    /// </summary>
    public static SharedStoreClient Open(SharedStoreSettings settings, string password)
    {
        var collection = Collection(settings);
        if (Read(collection, password) is { } stored) return new SharedStoreClient(collection, stored.Salt, password, stored.Connections);
        if (password.Length == 0) throw new InvalidOperationException("Enter a team password: it initializes the empty shared store.");
        var created = new SharedStoreClient(collection, SecretBox.NewSalt(), password, []);
        created.Write(created._salt, password, []);
        return created;
    }

    /// <summary>The stored salt and connections, decrypted with the password; null for an empty store.</summary>
    static (byte[] Salt, List<SavedConnection> Connections)? Read(IMongoCollection<BsonDocument> collection, string password)
    {
        var document = collection.Find(StoreDocument).FirstOrDefault();
        if (document is null) return null;
        var salt = document["salt"].AsByteArray;
        var json = SecretBox.Decrypt(SecretBox.DeriveKey(password, salt), document["data"].AsByteArray);
        return (salt, (JsonSerializer.Deserialize<ConnectionStoreData>(json, ConnectionRepository.Json) ?? new()).Connections);
    }

    /// <summary>The salt stored beside the connections, read without the password; null for an empty or unreachable store.</summary>
    internal static byte[]? ReadSalt(SharedStoreSettings settings)
    {
        if (settings.ConnectionString.Length == 0 || settings.Database.Length == 0) return null;
        try
        {
            return Collection(settings).Find(StoreDocument).FirstOrDefault()?["salt"].AsByteArray;
        }
        catch (Exception ex)
        {
            DebugLogService.Exception("SharedStoreClient.ReadSalt", ex, "SHARED");
            return null;
        }
    }

    /// <summary>Replaces the stored connections, encrypted with the team password.</summary>
    public void Save(IReadOnlyList<SavedConnection> connections)
    {
        Write(_salt, _password, connections);
        Connections = connections;
    }

    /// <summary>Re-encrypts the stored connections with a new team password and a new salt.</summary>
    public void ChangeTeamPassword(string newPassword)
    {
        // Read again first: connections saved since this store was loaded must not be lost.
        Connections = Read(_collection, _password)?.Connections ?? [];
        var salt = SecretBox.NewSalt();
        Write(salt, newPassword, Connections);
        (_salt, _password) = (salt, newPassword);
    }

    void Write(byte[] salt, string password, IReadOnlyList<SavedConnection> connections)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(new ConnectionStoreData { Connections = connections.ToList() }, ConnectionRepository.Json);
        var document = new BsonDocument
        {
            { "_id", "store" },
            { "salt", salt },
            { "data", SecretBox.Encrypt(SecretBox.DeriveKey(password, salt), json) },
        };
        _collection.ReplaceOne(StoreDocument, document, new ReplaceOptions { IsUpsert = true });
    }

    static IMongoCollection<BsonDocument> Collection(SharedStoreSettings settings)
    {
        var client = Clients.GetOrAdd($"{settings.ConnectionString}\n{settings.CaFilePath}\n{settings.TlsInsecure}", _ => CreateClient(settings));
        return client.GetDatabase(settings.Database).GetCollection<BsonDocument>(settings.CollectionName);
    }

    static MongoClient CreateClient(SharedStoreSettings settings)
    {
        var clientSettings = MongoClientSettings.FromConnectionString(settings.ConnectionString);
        // The settings window waits on the store: an unreachable one fails in seconds.
        clientSettings.ConnectTimeout = clientSettings.ServerSelectionTimeout = TimeSpan.FromSeconds(5);
        clientSettings.ApplicationName = "BririFen";
        if (settings.TlsInsecure) clientSettings.AllowInsecureTls = true;
        if (settings.CaFilePath.Length > 0)
        {
            var authorities = new X509Certificate2Collection();
            authorities.ImportFromPemFile(settings.CaFilePath);
            // The server's chain must end at the given CA; the host name must still match.
            clientSettings.SslSettings = new SslSettings
            {
                ServerCertificateValidationCallback = (_, certificate, _, errors) =>
                {
                    if (errors == SslPolicyErrors.None) return true;
                    if (certificate is null || (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != 0) return false;
                    using var chain = new X509Chain();
                    chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    chain.ChainPolicy.CustomTrustStore.AddRange(authorities);
                    return chain.Build(new X509Certificate2(certificate));
                },
            };
        }
        return new MongoClient(clientSettings);
    }
}

/// <summary>The shared store as the program loaded it.</summary>
public sealed class SharedConnections
{
    SharedStoreClient? _client;

    /// <summary>The connections of the loaded store; none while it is off or not loaded.</summary>
    public IReadOnlyList<SavedConnection> Loaded => _client?.Connections ?? [];

    /// <summary>
    /// The loaded store, or with settings given (null: the saved ones) the store opened now with its
    /// team password; null when it is not reachable or the password does not open it.
    /// </summary>
    public SharedStoreClient? GetClient(SharedStoreSettings? settings)
    {
        if (settings is null && _client is not null) return _client;
        settings ??= SharedSettingsService.Current;
        try
        {
            return _client = SharedStoreClient.Open(settings, settings.TeamPassword);
        }
        catch (Exception ex)
        {
            DebugLogService.Exception("SharedConnections.GetClient", ex, "SHARED");
            return null;
        }
    }

    /// <summary>Forgets the loaded store (switched off, or its settings changed).</summary>
    internal void Clear() => _client = null;
}

/// <summary>The stores the program holds loaded.</summary>
public static class LoadedStores
{
    public static SharedConnections SharedConnections { get; } = new();
}

/// <summary>The settings window's side of the shared store: its test and the team password it asks for.</summary>
public static class SharedStoreService
{
    /// <summary>
    /// Opens the store with the settings (an empty one is initialized) and shows how it went. A
    /// team password asked meanwhile (pendingPassword) replaces the given one first.
    /// </summary>
    public static async Task TestAsync(SharedStoreSettings settings, Task<string?> pendingPassword, TextBlock result, Button button, Window owner)
    {
        button.IsEnabled = false;
        result.Foreground = Palette.Muted;
        result.Text = "Testing…";
        try
        {
            if (await pendingPassword is { } password)
            {
                settings.TeamPassword = password;
                // The window's box shows the new password, so its Save keeps it.
                if (owner.FindControl<TextBox>("SharedPasswordBox") is { } box) box.Text = password;
            }
            if (settings.ConnectionString.Length == 0 || settings.Database.Length == 0)
            {
                result.Foreground = Palette.Warning;
                result.Text = "Enter the connection string and the database of the shared store first.";
                return;
            }
            var client = await Task.Run(() => SharedStoreClient.Open(settings, settings.TeamPassword));
            result.Foreground = Palette.Success;
            result.Text = client.Connections.Count == 1 ? "Connected: 1 shared connection." : $"Connected: {client.Connections.Count} shared connections.";
        }
        catch (WrongPasswordException)
        {
            result.Foreground = Palette.Error;
            result.Text = "Connected, but the team password does not open the shared store.";
        }
        catch (Exception ex)
        {
            result.Foreground = Palette.Error;
            result.Text = MongoClients.DescribeError(ex);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// The current team password, asked when the one in the settings no longer opens the store (a
    /// colleague changed it); null when it does, the store is new (no salt) or the user cancels.
    /// </summary>
    public static async Task<string?> PendingPasswordAsync(Window owner, SharedStoreSettings settings, byte[]? salt)
    {
        if (salt is null) return null;
        if (await Task.Run(() => Opens(settings, settings.TeamPassword))) return null;
        var window = await PasswordWindow.AskAsync(owner, PasswordMode.Enter,
            password => Task.Run(() => { if (!Opens(settings, password)) throw new WrongPasswordException(); }));
        return window.Confirmed ? window.Password : null;
    }

    /// <summary>The store's salt, read without the password; null for an empty or unreachable store.</summary>
    public static ReadOnlyMemory<byte>? PeekSalt(SharedStoreSettings settings)
    {
        // Not "salt ?? null": a null array would turn into an empty memory, not into no salt.
        if (SharedStoreClient.ReadSalt(settings) is { } salt) return salt;
        return null;
    }

    static bool Opens(SharedStoreSettings settings, string password)
    {
        try
        {
            SharedStoreClient.Open(settings, password);
            return true;
        }
        catch (WrongPasswordException)
        {
            return false;
        }
    }
}
