/*
 * Init-only settings for a restore job: the three required members must be set in the object
 * initializer, while the filter lists default to empty, indexes, options and views default to on,
 * and users to off.
 */
namespace BririFen.ViewModels.Tabs;

/// Settings for a restore job.
public sealed record RestoreRequest
{
	public required BririFen.Services.Backup.DumpReader Reader { get; init; }
	public required BririFen.Models.SavedConnection Target { get; init; }
	public required IReadOnlyDictionary<string, string> Databases { get; init; }
	public IReadOnlyList<string> Include { get; init; } = [];
	public IReadOnlyList<string> Exclude { get; init; } = [];
	public CollisionAction? DefaultAction { get; init; }
	public bool Indexes { get; init; } = true;
	public bool Options { get; init; } = true;
	public bool Views { get; init; } = true;
	public bool Users { get; init; }
	/// <summary>
	/// Each record gets its own empty dictionary unless one is supplied.
	/// </summary>
	public IReadOnlyDictionary<string, CollisionAction> Actions { get; init; } = new Dictionary<string, CollisionAction>();
}
