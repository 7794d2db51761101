/*
 * Maps keys and controller flags to select and back, and runs the options menu as a page state
 * machine. Each input frame the caller passes directional steps h and v plus select and back flags
 * to RashOptions.Input. Input changes the page, cursors, profile or inventory in place, then
 * returns an action tag such as "profile", "sound", "newgame", "load", "level", "enterLevel",
 * "money", "controller" or "exit", or null when there is nothing to do. Open resets the menu to
 * the root page before it is shown.
 */
using UnityEngine;

public static class RashMenuInput
{
    /// <summary>
    /// Enter, keypad Enter and the A key all count as select; the next line treats Escape and D as
    /// back.
    /// </summary>
    public static bool SelectKey(KeyCode key) { return key == KeyCode.Return || key == KeyCode.KeypadEnter || key == KeyCode.A; }
    public static bool BackKey(KeyCode key) { return key == KeyCode.Escape || key == KeyCode.D; }
    public static bool Select(RashControllerInput input) { return input.SelectPressed; }
    public static bool Back(RashControllerInput input) { return input.BackPressed; }
}

/// Options menu state: name editing, sound, rider/bike colour, stats, cheats, new game and vibration.
public sealed class RashOptions
{
    public enum View { Root, Name, Sound, RiderColor, BikeColor, Stats, Cheats, Level, Weapon, Load, NewGame }
    public static readonly string[] Items = { "SET NAME", "SET SOUND", "SET PLAYER COLOR", "SET BIKE COLOR", "CONTROLLER SET UP", "STATS", "CHEATS", "NEW GAME", "VIBRATION", "BACK" };
    public static readonly string[] Colors = { "ORIGINAL", "RED", "BLUE", "YELLOW", "PURPLE", "WHITE", "BLACK" };
    public static readonly string[] UpgradeDescriptions = { "BETTER BIKE PERFORMANCE.", "ITS LIKE RIDING ON AIR.", "TRACK WITH TIGER CLAWS.", "YOU WILL FEEL INVINCIBLE." };
    public View Page;
    /// <summary>
    /// Input keeps these values wrapped: Cursor over Items, Character 0..9 into Draft, CheatCursor
    /// 0..3, Country 0..6 and Level 1..5.
    /// </summary>
    public int Cursor, Character, CheatCursor, Country, Level = 1;
    public bool UnlimitedMoney, LoadYes;
    public int MusicAttempts;
    public string Message = "", Draft = "";
    /// <summary>
    /// Follows the Sound page cycle: attempts 0 and 1 give 1, then 2 gives 1.2, 3 gives 2, 4 gives
    /// 5 and 5 gives 10.
    /// </summary>
    public float MusicMultiplier { get { return MusicAttempts == 2 ? 1.2f : MusicAttempts == 3 ? 2f : MusicAttempts == 4 ? 5f : MusicAttempts == 5 ? 10f : 1f; } }
    public void Open() { Page = View.Root; Cursor = 0; Message = ""; }
    /// <summary>
    /// Sub-pages are checked first and each returns early, so the root list at the end only handles
    /// input when no sub-page is open.
    /// </summary>
    public string Input(RashPlayerProfile profile, RashInventory inventory, int h, int v, bool select, bool back)
    {
        if (Page == View.Name)
        {
            if (back) { Page = View.Root; Message = "NAME CHANGE CANCELLED"; return null; }
            // Horizontal input moves the edit position with wraparound: Character 0 with h = -1
            // gives (0 - 1 + 10) % 10 = 9.
            Character = (Character + h + 10) % 10;
            if (v != 0)
            {
                // Padding to ten characters keeps chars[Character] in range even when the draft is
                // shorter.
                char[] chars = Draft.PadRight(10).ToCharArray();
                int index = RashPlayerProfile.NameCharacters.IndexOf(chars[Character]);
                // v is subtracted, so v = 1 steps back through the set: 'B' at index 2 becomes
                // 'A', and the leading space at index 0 wraps to the last character.
                chars[Character] = RashPlayerProfile.NameCharacters[(index - v + RashPlayerProfile.NameCharacters.Length) % RashPlayerProfile.NameCharacters.Length];
                Draft = new string(chars);
            }
            // CleanName uppercases, filters and trims the padded draft before it is stored; the
            // "profile" tag leaves saving to the caller.
            if (select) { profile.name = RashPlayerProfile.CleanName(Draft); Page = View.Root; Message = "NAME SAVED"; return "profile"; }
            return null;
        }
        if (Page == View.Load || Page == View.NewGame)
        {
            // Any direction flips the yes/no answer; the NewGame page starts at no (see the root
            // switch).
            if (h != 0 || v != 0) LoadYes = !LoadYes;
            if (back) { Page = View.Root; return null; }
            // The page is read before it is reset to Root, so the tag can still tell new game from
            // load; answering no returns null.
            if (select) { bool startFresh = Page == View.NewGame; Page = View.Root; if (!LoadYes) return null; return startFresh ? "newgame" : "load"; }
            return null;
        }
        if (Page == View.RiderColor || Page == View.BikeColor)
        {
            // Colour changes are applied live, so back and select both keep the current colour and
            // just return to the root.
            if (back || select) { Page = View.Root; return "profile"; }
            // Horizontal input wins over vertical; riderColor 0 with d = -1 wraps to 6, the last
            // of the seven colours.
            int d = h != 0 ? h : v;
            if (Page == View.RiderColor) profile.riderColor = (profile.riderColor + d + Colors.Length) % Colors.Length;
            else profile.bikeColor = (profile.bikeColor + d + Colors.Length) % Colors.Length;
            return d == 0 ? null : "profile";
        }
        if (Page == View.Sound)
        {
            if (back) Page = View.Root;
            else if (select || h != 0 || v != 0)
            {
                // Cycles 0..5, so the sixth press returns to 0 and a multiplier of 1.
                MusicAttempts = (MusicAttempts + 1) % 6;
                Message = MusicAttempts == 1 ? "TOO BAD! MUSIC STAYS ON" :
                    MusicAttempts == 2 ? "120 PERCENT. YOU MEANT LOUDER." :
                    MusicAttempts == 3 ? "200 PERCENT. NICE BUTTON MASHING." :
                    MusicAttempts == 4 ? "500 PERCENT. STILL NOT HEARING YOU." :
                    MusicAttempts == 5 ? "1000 PERCENT. IS THIS OFF ENOUGH?" : "BACK TO NORMAL. TRY LISTENING.";
                return "sound";
            }
            return null;
        }
        if (Page == View.Stats) { if (back || select) Page = View.Root; return null; }
        if (Page == View.Weapon)
        {
            // Weapon and Level pages return to Cheats rather than to the root.
            if (back || select) { Page = View.Cheats; return null; }
            int dw = h != 0 ? h : v;
            // Each step changes the held weapon immediately, wrapping across
            // RashCombat.WeaponCount.
            inventory.HeldWeapon = (RashWeapon)(((int)inventory.HeldWeapon + dw + RashCombat.WeaponCount) % RashCombat.WeaponCount);
            return null;
        }
        if (Page == View.Level)
        {
            if (back) { Page = View.Cheats; return null; }
            if (h != 0) Country = (Country + h + 7) % 7;
            // Level 1 with v = 1 gives ((1 - 1 - 1 + 5) % 5) + 1 = 5, and Level 5 with v = -1
            // gives 1.
            if (v != 0) Level = ((Level - v - 1 + 5) % 5) + 1;
            if (select) { Page = View.Cheats; Message = "DEBUG LEVEL SELECTED"; return "level"; }
            return null;
        }
        if (Page == View.Cheats)
        {
            if (back) { Page = View.Root; return null; }
            CheatCursor = (CheatCursor + v + 4) % 4;
            // The money row also toggles on a horizontal press, not only on select.
            if (select || (h != 0 && CheatCursor == 0))
            {
                if (CheatCursor == 0) { UnlimitedMoney = !UnlimitedMoney; return "money"; }
                if (CheatCursor == 1) { Page = View.Level; return "enterLevel"; }
                // The weapon and back rows return null, so the caller only sees a page change.
                if (CheatCursor == 2) Page = View.Weapon;
                if (CheatCursor == 3) Page = View.Root;
            }
            return null;
        }
        if (back) return "exit";
        // The cursor moves before select is checked, so a vertical step and a select in the same
        // call act on the new row.
        Cursor = (Cursor + v + Items.Length) % Items.Length;
        if (!select) return null;
        Message = "";
        switch (Cursor)
        {
            // Editing starts from the current name padded to ten characters, with the first
            // character selected.
            case 0: Page = View.Name; Draft = profile.name.PadRight(10); Character = 0; break;
            case 1: Page = View.Sound; break;
            case 2: Page = View.RiderColor; break;
            case 3: Page = View.BikeColor; break;
            case 4: return "controller";
            case 5: Page = View.Stats; break;
            case 6: Page = View.Cheats; CheatCursor = 0; break;
            case 7: Page = View.NewGame; LoadYes = false; break;
            // Vibration is toggled in place without leaving the root page.
            case 8: profile.vibrationDisabled = !profile.vibrationDisabled; Message = "VIBRATION: " + (profile.vibrationDisabled ? "OFF" : "ON"); return "profile";
            case 9: return "exit";
        }
        return null;
    }
}
