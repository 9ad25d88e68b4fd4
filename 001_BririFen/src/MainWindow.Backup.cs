using BririFen.Views;
using Material.Icons;

namespace BririFen;

/// <summary>The main window's backup commands: the sizes in a mongodump, alone or against an older one.</summary>
public partial class MainWindow
{
    void AddBackupCommands()
    {
        AddCommandGroup("Backup",
            new Command("Backup sizes", MaterialIconKind.DatabaseArrowUp, () =>
            {
                // One tab serves any number of backups, so an open one is brought forward.
                if (SelectTab(t => t is BackupSizesView) is null)
                    OpenTab(new BackupSizesView());
                return Task.CompletedTask;
            }, null));
    }
}
