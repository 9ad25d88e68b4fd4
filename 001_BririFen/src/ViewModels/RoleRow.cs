/*
 * Holds a bindable role and database pair, forcing the database to "admin" when the chosen role is
 * admin-only.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BririFen.ViewModels;

public partial class RoleRow : ObservableObject
{
    [ObservableProperty]
    private string _role = "";

    /// <summary>
    /// Runs after Role changes; a role that is not admin-only leaves Db as it was.
    /// </summary>
    partial void OnRoleChanged(string value)
    {
        if (Services.MongoUsers.IsAdminOnly(value))
            Db = "admin";
    }

    [ObservableProperty]
    private string _db = "";
}
