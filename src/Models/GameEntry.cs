namespace SpdUp.Models;

/// <summary>
/// An entry of AppSettings.Games.
/// </summary>
public sealed class GameEntry
{
}
