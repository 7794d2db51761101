/// <summary>
/// Holds the weapon currently carried, as a freely writable public field.
/// </summary>
public sealed class RashInventory { public RashWeapon HeldWeapon; }
