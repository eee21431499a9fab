using System;

namespace SpEngine.Pack;

/// <summary>
/// Thrown when GTA V / FiveM is running while we are about to touch its sound archives.
/// The game reads its RPFs at startup, so a file swap under a running game is not picked up.
/// </summary>
public sealed class GameRunningException : Exception
{
    /// <summary>
    /// Kept as its own type so callers can tell a running game apart from other install failures.
    /// </summary>
    public GameRunningException(string message) : base(message) { }
}
