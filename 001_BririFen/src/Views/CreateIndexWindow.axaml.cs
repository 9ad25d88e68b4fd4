using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BririFen.ViewModels;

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
            InitializeComponent();
            if (model is not null)
            {
                DataContext = model;
            }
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
