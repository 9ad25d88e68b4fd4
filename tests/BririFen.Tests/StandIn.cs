using BririFen.Models;
using MongoDB.Driver;
using MongoStandIn;

namespace BririFen.Tests;

/// <summary>
/// One in-process MongoDB stand-in (stubs/MongoStandIn) for the whole test run, on a free port.
/// Each test works in a database of its own, so tests don't see each other's data.
/// </summary>
public static class StandIn
{
    static readonly StandInServer Server = StandInServer.Start();

    public static int Port => Server.Port;

    public static string ConnectionString => $"mongodb://127.0.0.1:{Port}";

    public static SavedConnection Connection(string name = "standin") =>
        new() { Name = name, ConnectionString = ConnectionString };

    public static IMongoClient Client { get; } = new MongoClient(ConnectionString);

    /// <summary>A database name no other test uses.</summary>
    public static string NewDatabaseName() => "t" + Guid.NewGuid().ToString("N")[..12];
}
