using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using BririFen.ViewModels;
using BririFen.ViewModels.Tabs;

namespace BririFen.Views
{
    // Shown when a copied collection already exists in the target. The user decides
    // how to handle that collection, optionally applying the choice to every remaining
    // collision in the same run.
    public partial class CollisionWindow : Window
    {
        private CollisionDecision? _decision;

        public CollisionWindow()
        {
            InitializeComponent();
            WarningIcon.Foreground = Palette.Warning;
        }

        private CollisionWindow(CopyCollision collision) : this()
        {
            HeadingText.Text = collision.IsView ? "The target view already exists" : "The target collection already exists";
            // A null count leaves the line empty. For example, 1 gives "about 1 document" and 2500
            // gives "about 2,500 documents".
            DetailText.Text = collision.ExistingDocuments is { } n
                ? $"It contains about {n:N0} document{(n == 1 ? "" : "s")}."
                : "";
            SourceText.Text = collision.Source;
            TargetText.Text = collision.Target;
            UpdateOption.IsEnabled = AddNewOption.IsEnabled = !collision.IsView;   // views cannot be updated or appended to
            // The XAML default, AddNewOption, is disabled for views, so the selection moves to
            // Replace. Otherwise Continue would fall through to AddNew.
            if (collision.IsView)
                ReplaceOption.IsChecked = true;

            // When hidden, the box stays unchecked, so the decision applies to this collision
            // only.
            ApplyToAllBox.IsVisible = collision.RemainingCollisions > 0;
            ApplyToAllBox.Content = $"Apply to all collisions ({collision.RemainingCollisions:N0} more existing " +
                                    $"collection{(collision.RemainingCollisions == 1 ? "" : "s")})";
        }

        public static async Task<CollisionDecision?> AskAsync(Window owner, CopyCollision collision)
        {
            var window = new CollisionWindow(collision);
            await window.ShowDialogAsync(owner);
            // Cancel, Escape (via IsCancel) and the title-bar close never assign _decision, so
            // AskAsync then returns null, which cancels the job.
            return window._decision;
        }

        private void Continue_Click(object? sender, RoutedEventArgs e)
        {
            // AddNew is the fallback because it is the option checked in the XAML.
            var action = ReplaceOption.IsChecked == true ? CollisionAction.Replace
                       : UpdateOption.IsChecked == true ? CollisionAction.UpdateExisting
                       : SkipOption.IsChecked == true ? CollisionAction.Skip
                       : CollisionAction.AddNew;
            _decision = new CollisionDecision(action, ApplyToAllBox.IsChecked == true);
            Close();
        }

        private void Cancel_Click(object? sender, RoutedEventArgs e) => Close();
    }
}
