namespace BririFen.ViewModels;

/// <summary>One entry of a drop-down: the value written to MongoDB and the text shown for it.</summary>
public sealed record Choice(string Value, string Label)
{
    // A ComboBox shows an item's ToString.
    public override string ToString() => Label;
}
