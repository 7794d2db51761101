/// <summary>
/// Four strike kinds numbered 0 to 3, so an unset RashStrike reads as Punch.
/// </summary>
public enum RashStrike
{
    Punch,
    Kick,
    Backhand,
    Weapon
}
