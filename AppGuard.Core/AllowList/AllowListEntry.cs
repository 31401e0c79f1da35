using System;

namespace AppGuard.Core.AllowList;

/// <summary>
/// A program approved by a parent, keyed as the config's MatchBy says, until it expires.
/// </summary>
public sealed class AllowListEntry
{
    public string Key { get; set; } = string.Empty;

    public DateTimeOffset ExpiresAtUtc { get; set; }
}
