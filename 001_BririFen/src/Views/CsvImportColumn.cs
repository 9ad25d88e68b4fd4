using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using BririFen.Services.Csv;

namespace BririFen.Views;

/// <summary>
/// One CSV source column's editable import mapping. The column is selected by default
/// and <see cref="Field"/> starts empty. The sample is shown as given for the preview.
/// </summary>
public sealed partial class CsvImportColumn : ObservableObject
{
    public required int Index { get; init; }
    public required string Header { get; init; }
    public string Sample { get; init; } = "";

    [ObservableProperty] bool _isSelected = true;
    [ObservableProperty] string _field = "";
    /// <summary>
    /// Starts at the enum's zero value. The generated setter ignores an equal value, so choosing
    /// the current type never marks it edited.
    /// </summary>
    [ObservableProperty] private CsvFieldType _type;

    public static IReadOnlyList<CsvFieldType> AllTypes { get; } = Enum.GetValues<CsvFieldType>();
    /// <summary>
    /// Instance alias of AllTypes for bindings that resolve against the column.
    /// </summary>
    public IReadOnlyList<CsvFieldType> Types => AllTypes;

    /// <summary>True once the type is set other than through <see cref="SetInferredType"/>,
    /// which writes the property while <see cref="_inferring"/> is set.</summary>
    public bool TypeEdited { get; private set; }

    bool _inferring;

    public void SetInferredType(CsvFieldType type)
    {
        // The flag must wrap the setter because OnTypeChanged runs inside it.
        _inferring = true;
        Type = type;
        _inferring = false;
    }

    /// <summary>Partial hook from <see cref="ObservablePropertyAttribute"/>'s source
    /// generator — flags a type change that did not come from inference.</summary>
    partial void OnTypeChanged(CsvFieldType value)
    {
        // Once set, nothing in this class clears it.
        if (!_inferring) TypeEdited = true;
    }
}
