using CommunityToolkit.Mvvm.ComponentModel;

namespace BririFen.ViewModels;

/// <summary>One field weight of a text index in the New Index dialog; the weight is typed text.</summary>
public partial class TextWeightRow : ObservableObject
{
    [ObservableProperty] private string _field = "";
    [ObservableProperty] private string _weight = "1";
}
