using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using BririFen.ViewModels;

namespace BririFen.Views;

public partial class CreateIndexWindow : Window
{
    public CreateIndexWindow()
    {
        // Loads the XAML; compiled bindings expect a CreateIndexViewModel as DataContext.
        InitializeComponent();
    }
}
