/*
 * Models one restore row: a source with its counts and an editable target name checked against the
 * names of existing target databases. Changing the selection, the name or that list raises
 * notifications for Status, IsWarning and IsInvalid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BririFen.Views;

public sealed partial class RestoreDatabaseRow : ObservableObject
{
    private static readonly char[] InvalidNameChars = ['/', '\\', '.', ' ', '"', '$', '*', '<', '>', ':', '|', '?'];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Status), nameof(IsWarning), nameof(IsInvalid))]
    private bool _isSelected = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Status), nameof(IsWarning), nameof(IsInvalid))]
    private string _targetName = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Status), nameof(IsWarning), nameof(IsInvalid))]
    private IReadOnlyList<string> _targetDatabases = [];

    public required string Source { get; init; }
    public int Collections { get; init; }

    public int Views { get; init; }

    /// <summary>
    /// With Collections 1234 and Views 5 this gives "1,234 + 5 views" in a culture that groups with
    /// commas.
    /// </summary>
    public string CollectionsText => Views > 0 ? $"{Collections:N0} + {Views:N0} views" : $"{Collections:N0}";

    public string Name => (TargetName ?? "").Trim();

    /// <summary>
    /// Checks run in order, so an empty name reports "enter a name" first, and the reserved-name
    /// match is case-sensitive, unlike Exists.
    /// </summary>
    public string? Error => Name.Length == 0 ? "enter a name" :
                            Name.IndexOfAny(InvalidNameChars) >= 0 ? "invalid name" :
                            Name is "local" or "config" ? "system database" : null;

    public bool Exists => TargetDatabases.Contains(Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// An unselected row shows an empty status, and an error outranks the exists or new text.
    /// </summary>
    public string Status => !IsSelected ? "" : Error ?? (Exists ? "exists" : "new database");

    public bool IsWarning => IsSelected && Exists;

    public bool IsInvalid => IsSelected && Error is not null;
}
