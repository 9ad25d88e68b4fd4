using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using BririFen.ViewModels;
using MongoDB.Bson;

namespace BririFen.Views
{
    /// <summary>
    /// Dialog for creating or editing an index: keys, options, collation, text, geo and wildcard settings.
    /// The viewmodel is the window's DataContext.
    /// </summary>
    public partial class CreateIndexWindow : Window
    {
        /// <summary>
        /// Leaves DataContext unset, so OK then closes with null, the same result as Cancel.
        /// </summary>
        public CreateIndexWindow()
            : this(null!)
        {
        }

        public CreateIndexWindow(CreateIndexViewModel model)
        {
            // Loads the XAML; compiled bindings expect a CreateIndexViewModel as DataContext.
            InitializeComponent();
            if (model is not null)
            {
                DataContext = model;
            }
        }

        /// <summary>
        /// Opens the dialog for a new index on the collection, its keys filled from key (empty for
        /// none), and returns the index document to pass to createIndexes, or null when cancelled.
        /// The existing indexes let the dialog warn about a duplicate.
        /// </summary>
        public static Task<BsonDocument?> ShowAsync(Window owner, CollectionNode collection, IReadOnlyList<BsonDocument> existing, BsonDocument key)
        {
            var model = new CreateIndexViewModel(collection.Name, existing);
            model.LoadKeys(key);
            return new CreateIndexWindow(model).ShowDialog<BsonDocument?>(owner);
        }

        private void Ok_Click(object? sender, RoutedEventArgs e)
        {
            // The window result is the built definition; null means no definition was produced.
            Close(DataContext is not null ? ((CreateIndexViewModel)DataContext).BuildDefinition() : null);
        }

        private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(null);

        private void CopyPreview_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is CreateIndexViewModel model && TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
            {
                // Not awaited, so the handler returns before the clipboard write completes.
                _ = clipboard.SetTextAsync(model.CommandPreview);
            }
        }
    }
}
