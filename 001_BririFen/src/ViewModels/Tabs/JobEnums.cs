namespace BririFen.ViewModels.Tabs;

/// <summary>A job entry's state; Queued is the zero value, so a new entry starts queued.</summary>
public enum JobEntryStatus { Queued, Running, Paused, Done, Warning, Skipped, Cancelled, Failed }

/// <summary>What to do with a target collection that already exists.</summary>
public enum CollisionAction { AddNew, Replace, UpdateExisting, Skip }
