using BririFen.Views.Dashboards;
using Material.Icons;

namespace BririFen;

/// <summary>The diagnosis commands of the server selected in the explorer.</summary>
public partial class MainWindow
{
    void AddDiagnosisCommands()
    {
        AddCommandGroup("Server",
            new Command("CPU diagnosis", MaterialIconKind.Stethoscope, () =>
            {
                // One diagnosis tab per server: a second click brings the open one to the front.
                if (SelectedNode?.Server is { } server &&
                    SelectTab(t => t is CpuDiagnosisView && t.Server == server) is null)
                    OpenTab(new CpuDiagnosisView(server, this));
                return Task.CompletedTask;
            }, HasSelectedServer));
    }
}
