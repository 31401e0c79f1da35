/*
 * Defines the three match modes: name, path and hash.
 */
namespace AppGuard.Core.Config;

public enum MatchBy
{
    Name,
    Path,
    Hash
}
