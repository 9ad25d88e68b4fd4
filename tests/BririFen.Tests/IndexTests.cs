/*
 * Tests index creation and dropping through the UI, and the rules of CreateIndexViewModel. The UI
 * test goes from the explorer to the New index dialog, fills the key rows, confirms, and checks
 * both the IndexesView rows and the server's own index list. The other tests build the view model
 * through Model, which loads keys from JSON next to any existing index documents. They then read
 * NamePlaceholder, Warnings, Error, CommandPreview and the document that BuildDefinition returns,
 * which is null whenever the options cannot form a definition.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using BririFen.Services;
using BririFen.ViewModels;
using BririFen.Views;
using MongoDB.Bson;
using MongoDB.Driver;
using static BririFen.Tests.Ui;

namespace BririFen.Tests;

public class IndexTests
{
    [Fact]
    public Task Indexes_tab_creates_an_index_in_the_dialog_lists_it_and_drops_it() => Ui.Run(async () =>
    {
        var dbName = StandIn.NewDatabaseName();
        var orders = StandIn.Client.GetDatabase(dbName).GetCollection<BsonDocument>("orders");
        // One document creates the collection, so it appears in the explorer with its default _id_
        // index.
        await orders.InsertOneAsync(new BsonDocument { ["_id"] = 1, ["customer"] = "a", ["created"] = DateTime.UtcNow });
        var path = Path.Combine(Ui.NewDataDirectory(), "settings.json");
        var repository = new ConnectionRepository(path);
        repository.Connections.Add(StandIn.Connection());
        repository.Save();
        var window = new MainWindow(new ConnectionRepository(path));
        window.Show();
        var server = window.Explorer.OfType<ServerNode>().Single();
        server.IsExpanded = true;
        var database = await Until(() => server.Children.OfType<DatabaseNode>().FirstOrDefault(d => d.Name == dbName));
        database.IsExpanded = true;
        window.ExplorerList.SelectedItem = await Until(() => database.Children.OfType<CollectionNode>().FirstOrDefault());

        // The command opens the collection's indexes tab with the dialog over it, which is why the
        // active tab is read as IndexesView.
        Click(Button(window.RibbonPanel, "New index…"));
        var dialog = await Until(() => window.OwnedWindows.OfType<CreateIndexWindow>().FirstOrDefault());
        var view = (IndexesView)window.ActiveTab!;
        var model = (CreateIndexViewModel)dialog.DataContext!;
        model.Keys[0].Field = "customer";
        model.AddKeyCommand.Execute(null);
        model.Keys[1].Field = "created";
        // Types[1] is the descending type, as the -1 in the placeholder shows.
        model.Keys[1].Type = IndexKeyRow.Types[1];
        model.Unique = true;
        Assert.Equal("customer_1_created_-1", model.NamePlaceholder);
        // The Ok button is found by its automation id.
        Click(dialog.GetLogicalDescendants().OfType<Button>().Single(b => AutomationProperties.GetAutomationId(b) == "Ok"));

        var created = await Until(() => view.Rows.FirstOrDefault(r => r.Name == "customer_1_created_-1"));
        Assert.True(created.Unique);
        Assert.Equal("{ \"customer\" : 1, \"created\" : -1 }", created.Keys);
        // Size is only checked to be filled in, because its value depends on the server.
        Assert.NotEqual("", created.Size);
        // The server's own list confirms the new index, listed after _id_.
        Assert.Equal(["_id_", "customer_1_created_-1"], (await (await orders.Indexes.ListAsync()).ToListAsync()).Select(i => i["name"].AsString));

        // The Indexes command selects the collection's open tab rather than opening a second one.
        Click(Button(window.RibbonPanel, "Indexes"));
        Assert.Single(window.Tabs.Items.OfType<TabItem>(), t => t.Content is IndexesView);

        // Dropping _id_ returns without a confirmation dialog, and the final list shows that this
        // index remains.
        view.SelectedIndex = view.Rows.Single(r => r.Name == "_id_");
        await view.DropAsync();
        Assert.Empty(window.OwnedWindows.OfType<MessageDialog>());

        view.SelectedIndex = view.Rows.Single(r => r.Name == created.Name);
        // DropAsync waits for the confirmation, so it is started without await, the dialog's Drop
        // button is clicked, and only then is it awaited; awaiting first would wait on a dialog
        // nobody answers.
        var drop = view.DropAsync();
        Click(Button(await Until(() => window.OwnedWindows.OfType<MessageDialog>().FirstOrDefault()), "Drop"));
        await drop;
        Assert.Equal(["_id_"], view.Rows.Select(r => r.Name));
        Assert.Single(await (await orders.Indexes.ListAsync()).ToListAsync());
        window.Close();
    });

    static CreateIndexViewModel Model(string keys, params BsonDocument[] existing)
    {
        // The collection name goes into the command preview, and the existing index documents feed
        // the duplicate-key and name checks.
        var model = new CreateIndexViewModel("orders", existing);
        model.LoadKeys(BsonDocument.Parse(keys));
        return model;
    }

    [Theory]
    [InlineData("{ a: 1, b: -1 }", "a_1_b_-1")]
    [InlineData("{ title: 'text', body: 'text' }", "title_text_body_text")]
    [InlineData("{ loc: '2dsphere', at: -1 }", "loc_2dsphere_at_-1")]
    public void Name_placeholder_is_mongodbs_default_and_the_definition_uses_it(string keys, string name)
    {
        var model = Model(keys);
        Assert.Equal(name, model.NamePlaceholder);
        // With no options set, the definition holds only key and name, and the name falls back to
        // the placeholder.
        Assert.Equal(new BsonDocument { ["key"] = BsonDocument.Parse(keys), ["name"] = name }, model.BuildDefinition());
        model.Name = " mine ";
        // Spaces around a given name are trimmed.
        Assert.Equal("mine", model.BuildDefinition()!["name"].AsString);
        Assert.Contains("\"createIndexes\" : \"orders\"", model.CommandPreview);
        Assert.Contains("\"name\" : \"mine\"", model.CommandPreview);
    }

    [Fact]
    public void Ttl_is_seconds_of_a_single_field_index_and_left_out_of_a_compound_one()
    {
        var model = Model("{ created: 1 }");
        model.TtlValue = "2";
        model.TtlUnit = "hours";
        // 2 hours is 2 × 3600 = 7200 seconds, written as an int.
        Assert.Equal(7200, model.BuildDefinition()!["expireAfterSeconds"].AsInt32);
        Assert.Contains(model.Warnings, w => w.Contains("after the date in created"));

        model.AddKeyCommand.Execute(null);
        model.Keys[1].Field = "customer";
        // A second key makes the index compound, so the TTL value stays in the model but is left
        // out of the definition.
        Assert.False(model.BuildDefinition()!.Contains("expireAfterSeconds"));
        Assert.Contains(model.Warnings, w => w.StartsWith("TTL works only on an index of a single date field"));

        model.TtlValue = "1.5";
        // A fractional TTL is refused even though the compound index would not write it, and the
        // preview empties along with the definition.
        Assert.Null(model.BuildDefinition());
        Assert.StartsWith("TTL:", model.Error);
        Assert.Equal("", model.CommandPreview);
    }

    [Fact]
    public void Warnings_and_errors_of_the_options()
    {
        var existing = new BsonDocument { ["key"] = new BsonDocument("email", 1), ["name"] = "email_1" };
        var model = Model("{ email: 1 }", existing);
        // Keys equal to those of email_1 give only a warning, so the definition can still be
        // built.
        Assert.Contains(model.Warnings, w => w.StartsWith("The index email_1 has these keys already"));
        model.Unique = model.Sparse = true;
        Assert.Contains(model.Warnings, w => w.StartsWith("Unique and sparse"));
        model.PartialFilter = "{ email: { $exists: true } }";
        // Sparse together with a partial filter is an error, not just a warning.
        Assert.StartsWith("Sparse and a partial filter", model.Error);
        model.Sparse = false;
        // The filter text is parsed as JSON into partialFilterExpression.
        Assert.Equal(BsonDocument.Parse("{ email: { $exists: true } }"), model.BuildDefinition()!["partialFilterExpression"]);
        model.PartialFilter = "{ email: ";
        // Filter JSON that cannot be parsed gives no definition.
        Assert.Null(model.BuildDefinition());

        // A name in use by an index on other keys is refused; a hashed key cannot be unique.
        model = Model("{ phone: 'hashed' }", existing);
        model.Unique = true;
        Assert.False(model.CanBeUnique);
        // Setting Unique on a hashed key is undone, because CanBeUnique is false.
        Assert.False(model.Unique);
        model.Name = "email_1";
        // The existing index has other keys, so reusing its name is an error instead of the
        // duplicate-keys warning.
        Assert.Equal("An index named email_1 exists already.", model.Error);
    }

    [Fact]
    public void Collation_text_and_wildcard_options()
    {
        var model = Model("{ name: 1 }");
        model.CollationMode = CreateIndexViewModel.CollationModes[2];
        model.CollationLocale = "cs";
        model.CollationStrength = CreateIndexViewModel.Strengths[1];
        model.CollationAlternate = CreateIndexViewModel.AlternateOptions[1];
        Assert.True(model.IsShifted);
        // Strength index 1 is written as 2, and the shifted alternate brings maxVariable punct
        // with it.
        Assert.Equal(BsonDocument.Parse("{ locale: 'cs', strength: 2, alternate: 'shifted', maxVariable: 'punct' }"), model.BuildDefinition()!["collation"]);
        model.CollationMode = CreateIndexViewModel.CollationModes[1];
        // This mode replaces the whole collation with locale simple and drops the other fields.
        Assert.Equal(new BsonDocument("locale", "simple"), model.BuildDefinition()!["collation"]);

        // Keys typed as JSON give a weight row per text field; only weights other than 1 are written.
        model = Model("{ }");
        // Switches key entry from rows to JSON.
        model.ToggleKeysModeCommand.Execute(null);
        model.KeysJson = "{ title: 'text', body: 'text' }";
        Assert.True(model.IsText);
        Assert.Equal(["title", "body"], model.TextWeights.Select(w => w.Field));
        model.TextWeights[0].Weight = "10";
        model.TextDefaultLanguage = "none";
        var text = model.BuildDefinition()!;
        // Only title has a weight other than the default 1, so body is absent from weights.
        Assert.Equal((new BsonDocument("title", 10), "none"), (text["weights"], text["default_language"].AsString));
        model.TextWeights[1].Weight = "0";
        // A weight of 0 is refused.
        Assert.StartsWith("Weight of body", model.Error);
        // txt is no index type, so the switch back to rows is refused and the JSON mode stays.
        model.KeysJson = "{ title: 'txt' }";
        model.ToggleKeysModeCommand.Execute(null);
        Assert.True(model.IsJsonKeys);
        model.KeysJson = "{ title: 'text', n: -1 }";
        model.ToggleKeysModeCommand.Execute(null);
        // Valid JSON becomes rows, with -1 kept as -1 and text as text; the weight rows follow the
        // keys, leaving only title.
        Assert.Equal([("title", "text"), ("n", "-1")], model.Keys.Select(k => (k.Field, k.Type.Value)));
        Assert.Equal(["title"], model.TextWeights.Select(w => w.Field));

        model = Model("{ '$**': 1 }");
        // A wildcard key cannot be unique.
        Assert.False(model.CanBeUnique);
        model.WildcardMode = CreateIndexViewModel.WildcardModes[2];
        model.WildcardProjection = "secret, audit.log";
        // Each comma-separated path becomes an exclusion with value 0, and the dotted path is kept
        // whole as one key.
        Assert.Equal(BsonDocument.Parse("{ secret: 0, 'audit.log': 0 }"), model.BuildDefinition()!["wildcardProjection"]);
        model.Keys[0].Field = "attrs.$**";
        // A projection is accepted only with the plain $** key, not with a key scoped to a path.
        Assert.StartsWith("A wildcard projection needs the key $**", model.Error);
    }
}
