/// <summary>
/// Six weapon values where None is 0, so any unset RashWeapon reads as None.
/// </summary>
public enum RashWeapon
{
    None,
    Club,
    Chain,
    Crowbar,
    CattleProd,
    OilCan
}
