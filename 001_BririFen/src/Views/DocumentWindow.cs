using Avalonia;
using Avalonia.Controls;
using BririFen.Services;
using BririFen.Views.Editors;
using MongoDB.Bson;

namespace BririFen.Views;

/// <summary>
/// A document to insert or edit, as shell JSON. The dialog closes once the document is saved;
/// a text that does not parse, or a save the server refuses, shows below the editor instead.
/// </summary>
internal sealed class DocumentWindow : Window
{
    readonly JsonEditor _editor = new() { Mode = QueryEditorMode.Document, ShowLineNumbers = true, ShowFolding = true };
    readonly TextBlock _error = new() { Classes = { "error" }, IsVisible = false };
    bool _saved;

    DocumentWindow(string title, string json, string ok, Func<BsonDocument, Task> save)
    {
        Title = title;
        Width = 680;
        Height = 540;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _editor.Json = json;
        var okButton = new Button { Content = ok, Classes = { "dialog", "accent" } };
        okButton.Click += async (_, _) =>
        {
            okButton.IsEnabled = false;
            try
            {
                await save(BsonFormat.ParseQueryDocument(_editor.Json));
                _saved = true;
                Close();
            }
            catch (Exception ex)
            {
                _error.Text = MongoClients.DescribeError(ex);
                _error.IsVisible = true;
            }
            finally
            {
                okButton.IsEnabled = true;
            }
        };
        var cancel = new Button { Content = "Cancel", Classes = { "dialog" }, IsCancel = true };
        cancel.Click += (_, _) => Close();
        Content = new DockPanel
        {
            Margin = new Thickness(12),
            Children =
            {
                new StackPanel
                {
                    [DockPanel.DockProperty] = Dock.Bottom,
                    Spacing = 8,
                    Margin = new Thickness(0, 8, 0, 0),
                    Children = { _error, new StackPanel { Classes = { "buttons" }, Children = { okButton, cancel } } },
                },
                new Border { Classes = { "editorframe" }, Child = _editor },
            },
        };
        Opened += (_, _) =>
        {
            // AvaloniaEdit's search panel (there once the editor is shown) takes Escape even while
            // it is closed: here Escape is Cancel's.
            _editor.Editor.SearchPanel.Uninstall();
            _editor.Focus();
        };
    }

    /// <summary>True when the document was saved.</summary>
    public static async Task<bool> ShowAsync(Window owner, string title, string json, string ok, Func<BsonDocument, Task> save)
    {
        var window = new DocumentWindow(title, json, ok, save);
        await window.ShowDialogAsync(owner);
        return window._saved;
    }
}
