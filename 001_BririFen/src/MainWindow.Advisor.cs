using BririFen.ViewModels;
using BririFen.Views.Dashboards;
using Material.Icons;

namespace BririFen;

/// <summary>The main window's query advisor: slow queries of the selected server or database, with index advice.</summary>
public partial class MainWindow
{
    void AddAdvisorCommands()
    {
        AddCommandGroup("Advisor",
            new Command("Query advisor", MaterialIconKind.Flash, () =>
            {
                // A database or a collection narrows the advisor to that database; anything else reads the whole server.
                var node = SelectedNode;
                var database = node switch
                {
                    DatabaseNode d => d.Name,
                    CollectionNode c => c.DatabaseNode.Name,
                    _ => null,
                };
                if (node?.Server is { } server) OpenTab(new AdvisorView(server, this, database));
                return Task.CompletedTask;
            }, HasSelectedServer));
    }
}
