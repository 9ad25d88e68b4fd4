using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using BririFen.Services;
using Material.Icons;
using Material.Icons.Avalonia;
using MongoDB.Bson;

namespace BririFen.Views.Controls;

/// <summary>
/// The pinned fields of a collection tab, each with a search box. What is typed in the boxes is
/// added to the query's filter when it runs; the bar hides while nothing is pinned.
/// </summary>
public sealed class QuickFilterBar : UserControl
{
    readonly WrapPanel _panel = new() { Orientation = Orientation.Horizontal };
    readonly List<(string Field, TextBox Box)> _pins = [];

    public QuickFilterBar()
    {
        Content = _panel;
        IsVisible = false;
    }

    /// <summary>Raised when a field is unpinned (its chip's × or the host's menu): the host runs the query without it.</summary>
    public event Action? Unpinned;

    public IReadOnlyList<string> Fields => _pins.Select(p => p.Field).ToList();

    public bool IsPinned(string field) => _pins.Any(p => p.Field == field);

    /// <summary>Adds the field's box (once) and puts the cursor in it.</summary>
    public void Pin(string field)
    {
        var existing = _pins.FirstOrDefault(p => p.Field == field).Box;
        if (existing is not null)
        {
            FocusLater(existing);
            return;
        }
        var box = new TextBox { Width = 180, PlaceholderText = "value, { $gt: 5 } or text" };
        var remove = new Button { Classes = { "icon" }, Content = new MaterialIcon { Kind = MaterialIconKind.Close, Width = 12, Height = 12 } };
        ToolTip.SetTip(remove, "Unpin");
        var chip = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(0, 0, 12, 4),
            Children =
            {
                new MaterialIcon { Kind = MaterialIconKind.Pin, Width = 14, Height = 14 },
                new TextBlock { Text = field, Classes = { "label" } },
                box,
                remove,
            },
        };
        remove.Click += (_, _) => Unpin(field);
        _pins.Add((field, box));
        _panel.Children.Add(chip);
        IsVisible = true;
        FocusLater(box);
    }

    /// <summary>A new box takes focus once laid out, and after a closing menu has given focus back to its owner.</summary>
    static void FocusLater(TextBox box) => Dispatcher.UIThread.Post(() => box.Focus(), DispatcherPriority.Background);

    public void Unpin(string field)
    {
        var index = _pins.FindIndex(p => p.Field == field);
        if (index < 0) return;
        _pins.RemoveAt(index);
        _panel.Children.RemoveAt(index);
        IsVisible = _pins.Count > 0;
        Unpinned?.Invoke();
    }

    /// <summary>Sets a pinned field's box; the field is pinned first if it was not.</summary>
    public void SetText(string field, string text)
    {
        Pin(field);
        _pins.First(p => p.Field == field).Box.Text = text;
    }

    /// <summary>
    /// One condition per filled box. The text is read as shell JSON (a value, or an operator
    /// document such as { $gt: 5 }); a text that does not read so matches the field's strings
    /// containing it, case aside.
    /// </summary>
    public List<BsonDocument> Conditions()
    {
        var conditions = new List<BsonDocument>();
        foreach (var (field, box) in _pins)
        {
            var text = box.Text?.Trim();
            if (string.IsNullOrEmpty(text)) continue;
            BsonValue value;
            try
            {
                value = BsonFormat.ParseQueryDocument($"{{ \"v\": {text} }}")["v"];
            }
            catch (Exception)
            {
                value = new BsonRegularExpression(Regex.Escape(text), "i");
            }
            conditions.Add(new BsonDocument(field, value));
        }
        return conditions;
    }
}
