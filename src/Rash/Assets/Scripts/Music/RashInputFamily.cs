/// <summary>
/// Four input families backed by int from 0, so Keyboard is the default value.
/// </summary>
public enum RashInputFamily
{
    Keyboard,
    Xbox,
    PlayStation,
    Genesis
}
