using BririFen.Services;
using MongoDB.Bson;
using MongoDB.Driver;

namespace BririFen.Tests;

/// <summary>The program's own metadata code and the driver reach the MongoDB stand-in.</summary>
public class StandInTests
{
    [Fact]
    public async Task Program_code_lists_reads_back_and_sees_indexes()
    {
        var name = StandIn.NewDatabaseName();
        var db = StandIn.Client.GetDatabase(name);
        var people = db.GetCollection<BsonDocument>("people");
        await people.InsertManyAsync([
            new BsonDocument { ["name"] = "Ada", ["age"] = 36, ["city"] = "London" },
            new BsonDocument { ["name"] = "Bob", ["age"] = 25, ["city"] = "Paris" },
            new BsonDocument { ["name"] = "Cy", ["age"] = 41, ["city"] = "London" },
        ]);
        await db.CreateViewAsync<BsonDocument, BsonDocument>("londoners", "people",
            new EmptyPipelineDefinition<BsonDocument>().Match(new BsonDocument("city", "London")));
        await people.Indexes.CreateOneAsync(new CreateIndexModel<BsonDocument>(new BsonDocument("age", 1)));

        Assert.Contains(name, await MongoMetadata.ListDatabaseNamesAsync(StandIn.Client, null));
        var collections = await MongoMetadata.ListCollectionsAsync(db);
        Assert.Equal(["londoners", "people"], collections.Select(c => c.Name).Order());
        Assert.True(collections.Single(c => c.Name == "londoners").IsView);

        var found = await people.Find(BsonFormat.ParseQueryDocument("{ city: 'London' }"))
            .Sort(BsonFormat.ParseQueryDocument("{ age: -1 }"))
            .Project(BsonFormat.ParseQueryDocument("{ name: 1, _id: 0 }"))
            .ToListAsync();
        Assert.Equal(["{ \"name\" : \"Cy\" }", "{ \"name\" : \"Ada\" }"], found.Select(d => d.ToJson()));

        var indexes = await (await people.Indexes.ListAsync()).ToListAsync();
        Assert.Equal(["_id_", "age_1"], indexes.Select(i => i["name"].AsString));
    }
}
