/*
 * Awake builds the helper objects, the UI root and the world, and Start shows the opening screen.
 * Each Update polls input and then gives the frame to one handler, chosen by the controller-setup
 * state and the screen: the setup screen, Menus, the pause menu, Race or Finish. The menu handlers
 * only change the shared state (screen, selected, level, country) and render the current screen
 * into menuTexture. OnGUI draws that texture on Repaint, or the race HUD or finish scene, with the
 * pause overlay on top. Progress is kept as one PlayerPrefs string encoded by RashSaveGame.
 */
using System;
using UnityEngine;

// Runs the game: creates every object of the scripts and joins them, screen by screen,
// from the title through the menus, the races and their endings.
public sealed partial class RashPrototype : MonoBehaviour {
    enum Mode { Opening, Menu, Track, Shop, Options, Racing, Finish, Results }
    /// <summary>
    /// Main menu items form a two-by-two grid read row by row, so Menus moves the cursor by 1
    /// sideways and by 2 vertically; pause items are indexed 0 to 2.
    /// </summary>
    static readonly string[] MenuItems = { "RACE", "BIKE SHOP", "OPTIONS", "LOAD GAME" }, PauseItems = { "RESUME", "CONTROLS", "QUIT RACE" };
    bool worldReady;
    Camera roadCamera;
    RashTitleIntro titleIntro;
    Mode screen;
    /// <summary>
    /// False during a standalone smoke run; it is passed to the profile and garage, and it makes
    /// WriteSave return at once, while ReadSave does not check it.
    /// </summary>
    static bool Persist => !RashStandaloneSmoke.Active;
    RashControllerInput input; RashHaptics haptics; RashMenuGraphics menus; RashPlayerProfile profile; RashGarage garage; RashInventory inventory;
    RashCampaignProgress progress; RashOptions options; RashShop shop; RashOriginalArt art; RashAudio audio; RashFinishScene finishScene; RashScreenFade fade;
    /// <summary>
    /// selected is the cursor of whichever screen is up. level starts at 1, and a level clear
    /// raises it to at most 5. country indexes RashCountryCatalog.
    /// </summary>
    Texture2D menuTexture; string openingMessage = ""; int selected, level = 1, country, pauseSelected; bool hasSave, paused, pauseControls, pauseHidden, clearScene;

    void Awake() {
        input = new RashControllerInput(); haptics = new RashHaptics(); menus = new RashMenuGraphics(); profile = RashPlayerProfile.Read(Persist);
        garage = new RashGarage(Persist); inventory = new RashInventory(); progress = new RashCampaignProgress(); options = new RashOptions(); shop = new RashShop();
        var ui = new GameObject("UI", typeof(RectTransform)); ui.AddComponent<RashDisplay>().LayoutNow();
        art = gameObject.AddComponent<RashOriginalArt>(); audio = gameObject.AddComponent<RashAudio>();
        titleIntro = gameObject.AddComponent<RashTitleIntro>(); finishScene = gameObject.AddComponent<RashFinishScene>(); fade = gameObject.AddComponent<RashScreenFade>();
        BuildWorld(ui.transform);
        worldReady = true;
    }
    void Start() => BeginOpening("", "");

    void BeginOpening(string message, string detail) {
        // Joined and trimmed, so ("", "") leaves an empty message and ("A", "") gives "A" without
        // a trailing space.
        openingMessage = (message + " " + detail).Trim(); selected = 0; screen = Mode.Opening; hasSave = ReadSave(out _);
        titleIntro.Begin(); audio.PlayMusic(false);
    }

    void Update() {
        float dt = Time.deltaTime;
        // setup is read before Poll, so if Poll ends controller setup on this frame the menus
        // still skip the frame, and the key that finished setup does not also act on a menu.
        bool menu = screen != Mode.Racing && screen != Mode.Finish, setup = input.SetupActive;
        input.Poll(menu, menu);
        menus.SetPrompts(input.Prompts);
        RashDisplay.FullscreenShortcut();
        if (!input.SetupActive && input.Down(KeyCode.F5)) input.BeginSetup();
        titleIntro.SetPaused(input.SetupActive);
        if (input.SetupActive) menuTexture = menus.ControllerSetup(input.SetupPhase, input.SetupPrompt, input.DeviceName);
        else if (menu) { if (!setup) Menus(dt); }
        else if (Paused()) audio.StopActions();
        else if (screen == Mode.Racing) Race(dt);
        else Finish(dt);
        // Rumble is allowed only when the profile keeps vibration on and the game is not paused.
        haptics.Step(input.ActiveGamepad, dt, !profile.vibrationDisabled && !paused);
    }

    // Arrows as the menus read them: v = +1 is down.
    int Horizontal => (input.Down(KeyCode.RightArrow) ? 1 : 0) - (input.Down(KeyCode.LeftArrow) ? 1 : 0);
    int Vertical => (input.Down(KeyCode.DownArrow) ? 1 : 0) - (input.Down(KeyCode.UpArrow) ? 1 : 0);
    static Rect Destination => RashMenuGraphics.Destination(Screen.width, Screen.height);
    /// <summary>
    /// Gives the index of the first slot that holds this frame's left click, or -1. Mouse y counts
    /// up from the bottom while GUI rectangles count down from the top, so on a 720-pixel-high
    /// screen a click at y 700 is tested at y 20.
    /// </summary>
    static int Clicked(Func<int, Rect> slot, int count) {
        if (!Input.GetMouseButtonDown(0)) return -1;
        Vector2 at = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        for (int i = 0; i < count; i++) if (slot(i).Contains(at)) return i;
        return -1;
    }

    void Menus(float dt) {
        bool select = RashMenuInput.Select(input), back = RashMenuInput.Back(input); int h = Horizontal, v = Vertical;
        switch (screen) {
        case Mode.Opening:
            titleIntro.Step(dt);
            if (!titleIntro.MenuReady) { if (select) titleIntro.Skip(); }
            else {
                int count = hasSave ? 2 : 1, click = Clicked(i => RashMenuGraphics.OpeningHitRect(i, hasSave, Destination), count);
                selected = Mathf.Clamp(selected + v, 0, count - 1);
                if (click >= 0) selected = click;
                if (select || click >= 0) { if (selected == 0) NewGame(); else LoadSave(); titleIntro.Stop(); screen = Mode.Menu; selected = 0; }
            }
            menuTexture = menus.Opening(hasSave, selected, openingMessage, titleIntro.CurrentFrame, titleIntro.MenuReady);
            break;
        case Mode.Menu:
            // selected % 2 is the column, and a sideways move is kept only if it stays in column 0
            // or 1: from item 1 right does nothing, and from item 2 right gives 3.
            if (h != 0 && selected % 2 + h is 0 or 1) selected += h;
            // A row holds two items and the move must stay within 0 to 3, so from 1 down gives 3
            // and from 3 down does nothing.
            if (v != 0 && selected + v * 2 is >= 0 and < 4) selected += v * 2;
            if (back) BeginOpening("", "");
            else if (select) switch (selected) {
                case 0: screen = Mode.Track; break;
                case 1: shop.Open(); screen = Mode.Shop; break;
                // OPTIONS and LOAD GAME both open the options, LOAD GAME on its load page with
                // LoadYes false.
                default: options.Open(); if (selected == 3) { options.Page = RashOptions.View.Load; options.LoadYes = false; } screen = Mode.Options; break;
            }
            // A screen entered on this frame draws its own texture from the next frame; until then
            // the old texture stays up.
            if (screen == Mode.Menu) menuTexture = menus.Main(RashCountryCatalog.Get(country).name, level, garage.Cash, selected, MenuItems, -1, profile.name, true, progress.WorldTourComplete);
            break;
        case Mode.Track:
            if (h != 0) country = RashCampaignProgress.Next(country, level, h);
            if (back) screen = Mode.Menu;
            else if (select) { StartRace(); return; }
            string[] names = new string[7]; for (int i = 0; i < 7; i++) names[i] = RashCountryCatalog.Get(i).name;
            menuTexture = menus.Track(names, country, level, progress);
            break;
        case Mode.Shop:
            if (shop.Input(garage, h, v, select, back)) screen = Mode.Menu;
            if (shop.Purchased) WriteSave();
            menuTexture = menus.Shop(garage, shop, profile.name);
            break;
        case Mode.Options:
            // options.Input names what changed. enterLevel copies the current level and country
            // into the options page, and level copies them back.
            switch (options.Input(profile, inventory, h, v, select, back)) {
                case "profile": profile.Save(Persist); Recolour(); if (profile.vibrationDisabled) haptics.Stop(); break;
                case "sound": audio.SetMusicMultiplier(options.MusicMultiplier); break;
                case "controller": input.BeginSetup(); break;
                case "money": garage.UnlimitedMoney = options.UnlimitedMoney; break;
                case "enterLevel": options.Country = country; options.Level = level; break;
                case "level": country = options.Country; level = options.Level; break;
                case "newgame": NewGame(); break;
                case "load": LoadSave(); break;
                case "exit": screen = Mode.Menu; break;
            }
            hasSave = ReadSave(out _);
            menuTexture = menus.Options(options, profile, garage, inventory, hasSave);
            break;
        case Mode.Results:
            if (select || back) {
                // Dismissing the results after a level first becomes complete plays the
                // level-clear scene once. The level rises by one up to 5, the country moves to the
                // first unqualified one and the save is written. clearScene then makes Finish go
                // back to the main menu instead of the results.
                if (!clearScene && progress.Complete(level) && !progress.ClearSceneShown(level)) {
                    progress.MarkClearScene(level); level = Mathf.Min(5, level + 1); country = progress.FirstUnqualified(level); WriteSave();
                    clearScene = true; finishScene.Begin(RashFinishScene.Outcome.LevelClear); screen = Mode.Finish; return;
                }
                if (!clearScene) country = progress.NextUnqualified(country, level);
                screen = Mode.Menu; selected = 0;
            }
            else menuTexture = menus.Results(race, RashCountryCatalog.Get(country).name, race.State == RashRaceState.Phase.Finished ? race.PlayerFinishTime : race.Elapsed, progress.AdviserGrudge, level, receipt);
            break;
        }
    }

    // Pause over a race or its ending: Return, P, the pad's start or a lost pad.
    bool Paused() {
        if (!paused) {
            // Return pauses only during the race, while P or a lost pad also pause the finish
            // scene. F4 toggles art only on frames that do not pause.
            if (!(screen == Mode.Racing && input.Down(KeyCode.Return)) && !input.Down(KeyCode.P) && !input.Disconnected) {
                if (input.Down(KeyCode.F4)) art.Toggle();
                return false;
            }
            // Returns true on the pausing frame too, so nothing advances on that frame.
            paused = true; pauseSelected = 0; pauseControls = pauseHidden = false; finishScene.SetPaused(true); return true;
        }
        int click = Clicked(i => RashMenuGraphics.PauseHitRect(i, Destination), PauseItems.Length);
        pauseSelected = Mathf.Clamp(pauseSelected + Vertical, 0, PauseItems.Length - 1);
        if (click >= 0) pauseSelected = click;
        if (input.Down(KeyCode.F1)) pauseControls = !pauseControls;
        if (input.Down(KeyCode.F2)) pauseHidden = !pauseHidden;
        // While the controls page is open, A, D, Escape or Return only close the page and never
        // resume or quit.
        if (pauseControls && (input.Down(KeyCode.A) || input.Down(KeyCode.D) || input.Down(KeyCode.Escape) || input.Down(KeyCode.Return))) pauseControls = false;
        else if (input.Down(KeyCode.Return) || input.Down(KeyCode.P) || input.Down(KeyCode.D) || input.Down(KeyCode.Escape) || (input.Down(KeyCode.A) || click >= 0) && pauseSelected == 0) { paused = false; finishScene.SetPaused(false); }
        else if ((input.Down(KeyCode.A) || click >= 0) && pauseSelected == 1) pauseControls = true;
        else if ((input.Down(KeyCode.A) || click >= 0) && pauseSelected == 2) { paused = false; finishScene.Clear(); LeaveRace(); }
        return true;
    }

    void Finish(float dt) {
        finishScene.Step(dt);
        // Select or back skips the scene before it completes.
        if (!finishScene.Complete && !RashMenuInput.Select(input) && !RashMenuInput.Back(input)) return;
        finishScene.Clear();
        if (clearScene) { clearScene = false; screen = Mode.Menu; selected = 0; }
        else screen = Mode.Results;
    }

    void LeaveRace() { audio.StopActions(); audio.PlayMusic(false); fade.FromBlack(.3f); roadView.enabled = false; underlay.SetVisible(false); screen = Mode.Menu; selected = 0; }

    void OnGUI() {
        // Shortcuts see every GUI event, but drawing happens only on Repaint.
        RashDisplay.ConsumeGuiShortcut(Event.current);
        if (Event.current.type != EventType.Repaint) return;
        if (screen == Mode.Racing && !input.SetupActive) {
            // A negative index means no rival is handed to the HUD.
            int near = race.ClosestRival(race.PlayerLane);
            art.DrawHud(Screen.width, Screen.height, speed, race.Elapsed, race.Place, race.PlayerHealth, race.BikeHealth, race.MilesRemaining, near >= 0 ? race.Rivals[near] : null,
                nitro.Charges, nitro.Remaining > 0, profile.name, garage.Stats.MaxSpeed);
            if (weaponMessageTime > 0) GUI.Label(new Rect(0, Screen.height * .1f, Screen.width, 30), race.WeaponEvent);
        }
        else if (screen == Mode.Finish && !input.SetupActive) finishScene.Draw(Screen.width, Screen.height, input.Prompts.Select + " - CONTINUE");
        else if (menuTexture) GUI.DrawTexture(Destination, menuTexture);
        // Drawn last, over everything else, unless F2 has hidden it.
        if (paused && !pauseHidden && !input.SetupActive) GUI.DrawTexture(Destination, menus.Pause(pauseSelected, pauseControls, PauseItems));
    }

    // The save slot and a fresh game.
    static bool ReadSave(out RashSaveGame.Snapshot snapshot) {
        snapshot = null;
        // False when the key is absent or Decode rejects the stored string.
        return PlayerPrefs.HasKey(RashSaveGame.Key) && RashSaveGame.Decode(PlayerPrefs.GetString(RashSaveGame.Key), out snapshot);
    }
    void WriteSave() {
        if (!Persist) return;
        PlayerPrefs.SetString(RashSaveGame.Key, RashSaveGame.Encode(new RashSaveGame.Snapshot { level = level, country = country, weapon = (int)inventory.HeldWeapon, garage = garage.Export(),
            player = profile, qualifications = progress.Export(), adviserGrudge = progress.AdviserGrudge, completedScenes = progress.CompletedScenes }));
        PlayerPrefs.Save();
    }
    void NewGame() {
        // Discards the old garage but keeps the unlimited-money option, then overwrites the save
        // slot at once.
        garage = new RashGarage(Persist, new RashGarage.SaveData()) { UnlimitedMoney = options.UnlimitedMoney }; garage.Store();
        progress.Restore(null); level = 1; country = 0; inventory.HeldWeapon = RashWeapon.None; WriteSave();
    }
    void LoadSave() {
        if (!ReadSave(out var s)) return;
        level = s.level; country = s.country; inventory.HeldWeapon = (RashWeapon)s.weapon;
        garage = new RashGarage(Persist, s.garage) { UnlimitedMoney = options.UnlimitedMoney }; garage.Store();
        progress.Restore(s.qualifications, s.adviserGrudge, s.completedScenes); profile = s.player; profile.Save(Persist); Recolour();
    }
    void Recolour() {
        // Inactive children are included. Both colours at 0 restore the default look, and any
        // other pair sets the chosen appearance.
        if (player) foreach (var pixels in player.GetComponentsInChildren<RashRiderPixels>(true))
            if (profile.bikeColor == 0 && profile.riderColor == 0) pixels.ClearAppearance();
            else pixels.SetAppearance(RashRiderAppearance.ForPlayer(profile.bikeColor, profile.riderColor));
    }
}
