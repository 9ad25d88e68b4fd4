using System;
using System.Collections.Generic;

namespace BririFen.Services;

/// <summary>Result of a "can we reach the MongoDB instance?" probe.</summary>
public sealed record ServerStatus(ServerStatusLevel Level, string Text, IReadOnlyList<string> Servers)
{
	/// <summary>
	/// Shared placeholder shown while probing; its server list is empty, not null.
	/// </summary>
	public static readonly ServerStatus Checking = new(ServerStatusLevel.Checking, "checking…", Array.Empty<string>());
}
