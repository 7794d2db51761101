/// <summary>
/// Maps an input family to the button names shown in prompts. Each label picks keyboard,
/// PlayStation or Genesis text, and other families get A/B/RT/LT/MENU style names; Select has no
/// Genesis case, so Genesis shows A. On pads, Attack reuses the Back button. Rewrite replaces fixed
/// keyboard-worded menu strings with family-specific ones only on an exact match and returns any
/// other text unchanged. Controls builds a new array on each access.
/// </summary>
public sealed class RashInputPrompts
{
    public readonly RashInputFamily Family;
    public RashInputPrompts(RashInputFamily family) { Family = family; }

    public string Select => Family == RashInputFamily.Keyboard ? "A / ENTER" :
        Family == RashInputFamily.PlayStation ? "X" : "A";

    public string Back => Family == RashInputFamily.Keyboard ? "D / ESC" :
        Family == RashInputFamily.PlayStation ? "O" : Family == RashInputFamily.Genesis ? "C" : "B";

    public string Gas => Family == RashInputFamily.Keyboard ? "S" :
        Family == RashInputFamily.PlayStation ? "R2" : Family == RashInputFamily.Genesis ? "B" : "RT";
    public string Brake => Family == RashInputFamily.Keyboard ? "A" :
        Family == RashInputFamily.PlayStation ? "L2" : Family == RashInputFamily.Genesis ? "A" : "LT";
    public string Attack => Family == RashInputFamily.Keyboard ? "D" : Back;
    public string Pause => Family == RashInputFamily.Keyboard ? "ENTER / P" :
        Family == RashInputFamily.PlayStation ? "OPTIONS" : Family == RashInputFamily.Genesis ? "START" : "MENU";
    public string Move => Family == RashInputFamily.Keyboard ? "ARROWS" : "STICK / D PAD";
    public string Footer => Select + " SELECT  " + Back + " BACK";
    public string Continue => "PRESS " + Select + " TO CONTINUE";

    public string[] Controls => new[]
    {
        Family.ToString().ToUpperInvariant() + " CONTROLS",
        Move + "     MOVE",
        Brake + " BRAKE  " + Gas + " GAS  " + Attack + " ATTACK",
        Select + " SELECT  " + Back + " BACK",
        Pause + "     PAUSE / RESUME",
        "DOWN + ATTACK KICK",
        "UP + ATTACK BACKHAND / READY WEAPON",
        "AFTER A FALL: DIRECTIONS WALK",
        "DOUBLE TAP GAS: EQUIPPED NITRO",
        "F1 CONTROLS   F2 HIDE PAUSE",
        "F4 ART PREVIEW   F5 USB SETUP",
        "ALT+ENTER / F6 WINDOW MODE",
        "KEYBOARD A / S / D STILL AVAILABLE",
        "END MOVIE / COMMENT: " + Select
    };

    public string Rewrite(string text)
    {
        switch (text)
        {
            case "ATTACK / ESC RETURN": return Back + " RETURN";
            case "ATTACK / ESC CANCEL": return Back + " CANCEL";
            case "BRAKE / START YES   ATTACK BACK": return Select + " YES  " + Back + " BACK";
            case "BRAKE / START SELECT  ATTACK BACK":
            case "BRAKE SELECT  ATTACK BACK":
            case "BRAKE / START SELECT  ATTACK / ESC BACK":
            case "BRAKE / START / ATTACK / ESC BACK": return Footer;
            case "BRAKE / START SAVE NAME": return Select + " SAVE NAME";
            case "PRESS START TO CONTINUE": return Continue;
            case "BRAKE CONFIRM  ATTACK RESUME": return Select + " CONFIRM  " + Back + " RESUME";
            case "UP / DOWN SELECT": return (Family == RashInputFamily.Keyboard ? "UP / DOWN" : "STICK / D PAD") + " SELECT";
            case "LEFT / RIGHT BROWSE": return (Family == RashInputFamily.Keyboard ? "LEFT / RIGHT" : "STICK / D PAD") + " BROWSE";
            default: return text;
        }
    }
}
