/*
 * Tests the AI chat against a local HTTP server that answers by echoing the last user message and
 * the first line of the context it received. StartProvider sends the app to that server through
 * BRIRIFEN_AI_BASE_URL, and each test touches Provider first so that happens before any request.
 * The tests cover the service with either provider, the chat panel in a collection tab that runs a
 * suggested query, a separate chat tab opened from a non-collection tab along with the missing-key
 * error, and how code fences in an answer are read.
 */
using AiProviderStandIn;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using BririFen.Services;
using BririFen.Services.Ai;
using BririFen.ViewModels;
using BririFen.Views;
using BririFen.Views.Controls;
using MongoDB.Bson;

namespace BririFen.Tests;

public class AiTests
{
    /// <summary>
    /// A static initializer runs when the type first touches the field. The `_ = Provider` at the
    /// start of each test forces that before the environment variable is needed.
    /// </summary>
    static readonly AiStandIn Provider = StartProvider();

    static AiStandIn StartProvider()
    {
        var server = AiStandIn.Start();
        Environment.SetEnvironmentVariable("BRIRIFEN_AI_BASE_URL", server.BaseUrl);
        return server;
    }

    [Theory]
    [InlineData(AiProvider.Anthropic)]
    [InlineData(AiProvider.OpenAi)]
    public async Task Chats_and_lists_models_with_either_provider(AiProvider provider)
    {
        _ = Provider;
        var settings = new AiSettings { Provider = provider, ApiKey = "k", Model = "standin-small" };
        // The system text has two lines, and only its first (the [Context: …] line) comes back in
        // the answer. The earlier turns are sent as history, but the answer names only the last
        // question.
        var answer = await AiChatService.ChatAsync(settings, "[Context: server \"dev\"]\nmore rules",
            [new AiMessage("user", "first"), new AiMessage("assistant", "You asked about: first"), new AiMessage("user", "How big is it?")]);
        Assert.Equal("You asked about: How big is it?\nContext received: [Context: server \"dev\"]", answer);

        // A key padded with spaces still lists the models, while an empty key throws before any
        // request.
        Assert.Equal(AiStandIn.Models, AiChatService.LoadModels(" k ", provider).Select(m => m.Id));
        Assert.Equal("Enter the API key first.", Assert.Throws<InvalidOperationException>(() => AiChatService.LoadModels("", provider)).Message);
    }

    [Fact]
    public Task Ask_AI_opens_the_collection_chat_and_runs_the_suggested_query() => Ui.Run(async () =>
    {
        _ = Provider;
        var (window, server, db) = await ShowAsync();
        var view = new CollectionView(new CollectionNode(new DatabaseNode(server, db), "items", false), window);
        window.OpenTab(view);
        // The chat panel stays hidden until a question is asked.
        Assert.False(view.AiPanel.IsVisible);

        // The question holds a json block, so the echoed answer holds it too, and the panel offers
        // a button to run it.
        window.AskAi("Which of the documents in this collection are even? ```json {filter: {group: 'even'}, sort: {n: -1}}```");
        var answer = await Answer(view.AiPanel, 1);
        Assert.True(view.AiToggle.IsChecked == true && view.AiPanel.IsVisible);
        Assert.StartsWith("You asked about: Which of the documents in this collection are even?", answer);
        Assert.Contains($"Context received: [Context: server \"standin\", database \"{db}\", collection \"items\"]", answer);

        // The only button in the messages runs the suggested query. It copies the filter and sort
        // as canonical JSON and runs the query, and just one document has group 'even'.
        var run = view.AiPanel.Messages.GetLogicalDescendants().OfType<Button>().Single();
        run.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(("{ \"group\" : \"even\" }", "{ \"n\" : -1 }"), (view.FilterBox.Json, view.SortBox.Json));
        await Ui.Until(() => view.PageInfo.Text == "1-1 of 1");

        // Enter in the chat's box sends the question; it does not run the tab's query.
        view.AiPanel.Input.Focus();
        view.AiPanel.Input.Text = "And the odd ones?";
        // The key goes to the focused chat box, so Enter sends a second question and its answer is
        // the second one.
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Assert.StartsWith("You asked about: And the odd ones?", await Answer(view.AiPanel, 2));
        window.Close();
    });

    [Fact]
    public Task Ask_AI_from_a_dashboard_opens_a_chat_tab_and_shows_a_missing_key() => Ui.Run(async () =>
    {
        _ = Provider;
        var (window, server, _) = await ShowAsync();
        window.OpenTab(new DashboardTab(server));
        window.AskAi("Why is the CPU busy?");
        var chat = Assert.IsType<AiChatTab>(window.ActiveTab);
        var answer = await Answer(chat.Panel, 1);
        // The tab is not a collection, so the context names only the server and the tab's header
        // "CPU".
        Assert.Equal("You asked about: Why is the CPU busy?\nContext received: [Context: server \"standin\"; the user is looking at the \"CPU\" tab]", answer);
        // The answer holds no query block, so it offers no Run button.
        Assert.Empty(chat.Panel.Messages.GetLogicalDescendants().OfType<Button>());

        window.ChatSettings.ApiKey = "";
        window.AskAi("Again?");
        // Asking again reuses the open chat tab instead of adding a second one.
        Assert.Single(window.Tabs.Items.OfType<TabItem>(), t => t.Content is AiChatTab);
        // The error appears as a SelectableTextBlock placed straight in Messages, not inside a
        // Border like the answers, and in red (#D32F2F).
        var error = await Ui.Until(() => chat.Panel.Messages.Children.OfType<SelectableTextBlock>().FirstOrDefault());
        Assert.Equal("Set the AI provider's API key in Settings first.", error.Text);
        Assert.Equal(Avalonia.Media.Color.Parse("#D32F2F"), ((Avalonia.Media.ISolidColorBrush)error.Foreground!).Color);
        window.Close();
    });

    [Fact]
    public void A_query_block_after_an_unclosed_fence_is_still_found()
    {
        // The first ```json fence is never closed. The parser still finds the complete second
        // block and returns its filter with no sort or other part.
        var answer = "Try:\n```json\n{ filter: { a:\n\nOr rather:\n```json\n{ \"filter\": { \"n\": 2 } }\n```\n";
        Assert.Equal(("{ \"n\" : 2 }", null, null), AiChatPanel.SuggestedQuery(answer));
    }

    static async Task<(MainWindow, ServerNode, string)> ShowAsync()
    {
        var db = StandIn.NewDatabaseName();
        await StandIn.Client.GetDatabase(db).GetCollection<BsonDocument>("items").InsertManyAsync(
            [new BsonDocument { ["n"] = 1, ["group"] = "odd" }, new BsonDocument { ["n"] = 2, ["group"] = "even" }]);
        var repository = new ConnectionRepository(Path.Combine(Ui.NewDataDirectory(), "settings.json"));
        repository.Connections.Add(StandIn.Connection());
        // A non-empty API key lets AskAi reach the server, and the dashboard test clears it to get
        // the error.
        repository.Settings.Ai = new AiSettings { Provider = AiProvider.Anthropic, ApiKey = "k", Model = "m" };
        var window = new MainWindow(repository);
        window.Show();
        return (window, (ServerNode)window.Explorer[0], db);
    }

    /// <summary>The text of the panel's nth answer, once it has come.</summary>
    static async Task<string> Answer(AiChatPanel panel, int n)
    {
        // Each exchange adds two Borders, question then answer, so the nth answer sits at index 2n
        // - 1.
        var message = await Ui.Until(() => panel.Messages.Children.OfType<Border>().Skip(2 * n - 1).FirstOrDefault());
        return message.GetLogicalDescendants().OfType<SelectableTextBlock>().First().Text!;
    }

    /// <summary>
    /// The smallest ITabContent with no database or collection, used to show the context a
    /// non-collection tab gives.
    /// </summary>
    sealed class DashboardTab(ServerNode server) : UserControl, ITabContent
    {
        public string Header => "CPU";
        public Material.Icons.MaterialIconKind Icon => Material.Icons.MaterialIconKind.Cpu64Bit;
        public Avalonia.Media.IBrush? IconBrush => null;
        public string TabToolTip => Header;
        public ServerNode? Server => server;
        public string? DatabaseName => null;
        public string? CollectionName => null;
    }
}
