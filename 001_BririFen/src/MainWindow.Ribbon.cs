using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using BririFen.Services;
using BririFen.Views;
using Material.Icons;
using Material.Icons.Avalonia;

namespace BririFen;

/// <summary>
/// The commands of the main window, shown as a ribbon or as a classic menu (the appearance
/// setting). Each command is registered once and appears in both; UpdateCommandStates enables
/// it from the explorer's selection.
/// </summary>
public partial class MainWindow
{
    sealed record Command(string Label, MaterialIconKind Icon, Func<Task> Run, Func<bool>? CanRun);

    readonly List<(Command Command, Button Button, MenuItem Item)> _commands = [];

    /// <summary>Adds a group of commands to the ribbon and a menu of the same name to the classic menu.</summary>
    void AddCommandGroup(string title, params Command[] commands)
    {
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        var menu = new MenuItem { Header = title };
        foreach (var command in commands)
        {
            var button = new Button
            {
                Classes = { "toolbar" },
                Padding = new Thickness(8, 4),
                Content = new StackPanel
                {
                    Spacing = 2,
                    Children =
                    {
                        new MaterialIcon { Kind = command.Icon, Width = 22, Height = 22 },
                        new TextBlock { Text = command.Label, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center },
                    },
                },
            };
            button.Click += async (_, _) => await RunCommandAsync(command);
            var item = CreateMenuItem(command.Label, () => _ = RunCommandAsync(command));
            item.Icon = new MaterialIcon { Kind = command.Icon };
            menu.Items.Add(item);
            buttons.Children.Add(button);
            _commands.Add((command, button, item));
        }
        RibbonPanel.Children.Add(new StackPanel
        {
            Margin = new Thickness(0, 0, 10, 0),
            Children = { buttons, new TextBlock { Text = title, Classes = { "muted", "small" }, HorizontalAlignment = HorizontalAlignment.Center } },
        });
        ClassicMenu.Items.Add(menu);
    }

    /// <summary>Runs a command; a failure shows as an error message instead of ending the program.</summary>
    async Task RunCommandAsync(Command command)
    {
        if (command.CanRun is { } can && !can()) return;
        try
        {
            await command.Run();
        }
        catch (Exception ex)
        {
            await MessageDialog.ShowErrorAsync(this, MongoClients.DescribeError(ex), command.Label);
        }
        finally
        {
            UpdateCommandStates();
        }
    }

    void UpdateCommandButtons()
    {
        foreach (var (command, button, item) in _commands)
            button.IsEnabled = item.IsEnabled = command.CanRun?.Invoke() ?? true;
    }

    /// <summary>Shows the ribbon or the classic menu, as the appearance setting says.</summary>
    void ApplyMenuStyle()
    {
        var classic = _repository.Settings.Preferences.MenuStyle == MenuStyle.Classic;
        Ribbon.IsVisible = !classic;
        ClassicMenu.IsVisible = classic;
    }
}
