/*
 * Each test boots the game through Game, which runs it frame by frame on its own temporary prefs
 * file and replays timed input lines such as "5.2 key tap Return". It then reads RashPrototype's
 * private fields by name to check screens, race state, garage and saved data. Times passed to Run,
 * Until and Ride count seconds from boot, so later steps use game.Now and game.At to place input
 * after the current frame. Two tests start a second Game through Restart on a copy of the prefs
 * file, to show the save slot survives a new session. The last two tests do not use Game: one
 * launches the player as a separate dotnet process, and the other builds every course and steps
 * the race systems by hand.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// Each job of the game, run through RashPrototype as the player boots it.
public class JobTests {
    [Fact] public void OpeningSkipsTheTitleThenNewGameReachesTheMenuAndWritesTheSaveSlot() {
        // Return at 1.0 s only skips the title animation: at 1.2 s the screen is still Opening,
        // now with its menu ready.
        using var game = new Game().Run(1.2, "1.0 key tap Return");
        Assert.Equal("Opening", game.Screen); Assert.True(game.Get<RashTitleIntro>("titleIntro").MenuReady);
        // A second Return, on the opening menu, starts a new game.
        game.Run(2, "1.5 key tap Return");
        Assert.Equal("Menu", game.Screen);
        // The new game writes the save slot at once, with level 1 and 1000 cash, the same values
        // Game.Save defaults to.
        Assert.True(RashSaveGame.Decode(PlayerPrefs.GetString(RashSaveGame.Key), out var save)); Assert.Equal(1, save.level); Assert.Equal(1000, save.garage.cash);
        // Escape from the menu goes back to the opening screen.
        game.Run(3, "2.5 key tap Escape");
        Assert.Equal("Opening", game.Screen);
    }

    [Fact] public void ContinueChosenWithTheMouseRestoresTheSaveSlot() {
        // The saved level and cash differ from a new game's 1 and 1000, so the checks below can
        // only pass if the slot was read.
        var saved = Game.Save(3, 2, 5000, 4); saved.weapon = (int)RashWeapon.Chain; saved.player.name = "ZED"; saved.adviserGrudge = 2;
        using var game = new Game(saved);
        // Entry 1 is CONTINUE, the entry Restart reaches with one DownArrow; its hit rect is laid
        // out for the current screen size, and the click at 5.5 s lands on its centre.
        var hit = RashMenuGraphics.OpeningHitRect(1, true, RashMenuGraphics.Destination(Screen.width, Screen.height));
        game.Run(6, $"5.5 click {hit.center.x} {hit.center.y}");
        Assert.Equal("Menu", game.Screen);
        // The checks reach into the garage, inventory, profile and campaign progress, so each of
        // these must take its part of the snapshot.
        Assert.Equal(3, game.Get<int>("level")); Assert.Equal(2, game.Get<int>("country")); Assert.Equal(5000, game.Garage.Cash); Assert.Equal(4, game.Garage.OwnedBike);
        Assert.Equal(RashWeapon.Chain, game.Get<RashInventory>("inventory").HeldWeapon); Assert.Equal("ZED", game.Get<RashPlayerProfile>("profile").name);
        Assert.Equal(2, game.Get<RashCampaignProgress>("progress").AdviserGrudge);
    }

    [Fact] public void HoldingGasEndsTheCountdownAndRacesPastRivals() {
        using var game = new Game().StartRace();
        // StartRace's three Returns leave the race in its countdown at 6.5 s.
        Assert.Equal("Racing", game.Screen); Assert.Equal(RashRaceState.Phase.Countdown, game.Race.State);
        var scenery = game.Get<Transform>("courseRoot").GetComponentsInChildren<RashSceneryDetail>(true);
        // The sign of the lane gives the side of the road, so each of Hut and Palm must appear at
        // least once with a negative lane and once with a positive one.
        foreach (string kind in new[] { "Hut", "Palm" }) Assert.True(scenery.Any(s => s.name == kind && s.Lane < 0) && scenery.Any(s => s.name == kind && s.Lane > 0), kind + " on both sides");
        // The cockpit cut-out shows the bottom 9/28 of the road view: the view's bottom edge and the strip's top land on the cut-out's edges.
        Matrix4x4 view = game.Get<Camera>("roadCamera").projectionMatrix, cut = ((Camera)typeof(RashCockpitUnderlay).GetField("extension", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(game.Get<RashCockpitUnderlay>("underlay"))).projectionMatrix;
        // Each pair is a road-view NDC height and the cut-out edge it must meet: a point at depth
        // 10 with y = ndc·10/m11 lies at that height in the road view, and the cut-out's clip y
        // divided by its clip w, with x at 0 and z at −10, gives that point's NDC in the cut-out.
        // The strip is 18/28 of the 2-unit NDC span, so −1 must map to −1 and −1 + 18/28 to 1, to
        // three decimal places.
        foreach (var (ndc, edge) in new[] { (-1f, -1f), (-1 + 18 / 28f, 1f) }) { float y = ndc * 10 / view.m11; Assert.Equal(edge, (cut.m11 * y - cut.m12 * 10 + cut.m13) / (cut.m31 * y - cut.m32 * 10 + cut.m33), 3); }
        // S held from 6.1 s is the gas, as in Game.Ride, and the four D taps are attacks, of which
        // at least one must land on a rival.
        game.Run(16, "6.1 key down S", "9.5 key tap D", "10 key tap D", "10.5 key tap D", "11 key tap D");
        Assert.Equal(RashRaceState.Phase.Running, game.Race.State);
        // Being past 200 along the road and better than 15th place means the ride overtook rivals.
        Assert.True(game.Race.PlayerDistance > 200 && game.Race.Place < 15);
        Assert.True(game.Get<RashPlayerProfile>("profile").stats.hitsLanded > 0);
        game.Run(21, "16 key down RightArrow", "17 key up RightArrow");
        // After a second of steering right the lane is past 7, and the speed must lie between
        // RashOffRoad.SpeedFloor, less .01 of slack, and 40.
        Assert.True(game.Get<float>("lane") > 7); Assert.InRange(game.Get<float>("speed"), RashOffRoad.SpeedFloor - .01f, 40);
    }

    [Fact] public void ACarStandingInTheLaneThrowsThePlayerWhoWalksBackToTheBike() {
        // Cross-traffic car 0 and traffic car 1 are taken before the ride so that the test can
        // move them.
        using var game = new Game().StartRace(); var crossing = game.Get<RashCrossTraffic>("cross").Cars[0]; var oncoming = game.Get<RashTraffic>("traffic").Cars[1];
        // Ride holds the gas and keeps to the centre line until the crossing car's lane is past
        // −13.
        game.Ride(30, () => crossing.Lane > -13);
        // Traffic car 1 is stood 3 beyond the crossing car, with PreviousDistance set alike as
        // CarAhead does, and half a second of riding lets the two meet.
        oncoming.Distance = oncoming.PreviousDistance = crossing.Distance + 3; game.Ride(game.Now + .5);
        // The wrecked car's model must still point opposite the course heading at its distance;
        // the precision argument rounds to one decimal place, so 179.96 passes and 179.9 does not.
        Assert.True(oncoming.Wrecked); Assert.Equal(180, Mathf.Abs(Mathf.DeltaAngle(RashCourse.Heading(oncoming.Distance), game.Get<List<Transform>>("cars")[1].eulerAngles.y)), 1);
        // A car stood in the player's lane a few lengths ahead must end the riding state within 3
        // seconds.
        game.CarAhead().Ride(game.Now + 3, () => game.Race.PlayerRecovery != RashRaceState.Recovery.Riding);
        Assert.Equal(RashRaceState.Recovery.Thrown, game.Race.PlayerRecovery);
        // Within 2.9 s the thrown rider must be up and running.
        game.Run(game.Now + 2.9);
        Assert.Equal(RashRaceState.Recovery.Running, game.Race.PlayerRecovery);
        float foot = game.Race.FootPosition.y;
        // Holding UpArrow for 0.9 s must carry the rider's foot position more than 3 further along
        // y.
        game.Run(game.Now + 1, game.At(0, "key down UpArrow"), game.At(.9, "key up UpArrow"));
        Assert.True(game.Race.FootPosition.y > foot + 3);
        // Holding S from a second later must, within 8 seconds, put the rider back on the bike.
        game.Run(game.Now + 8, game.At(1, "key down S"));
        Assert.Equal(RashRaceState.Recovery.Riding, game.Race.PlayerRecovery);
        // A speed above 10 and a distance no more than 1 short of the bike's y show that riding
        // resumed from where the bike lay.
        Assert.True(game.Get<float>("speed") > 10 && game.Get<float>("distance") > game.Race.BikePosition.y - 1);
    }

    [Fact] public void ARaceRunToTheFinishPaysThePrizeCountsTheRaceAndSavesAContinue() {
        using var game = new Game().StartRace(); var animal = game.Get<RashRoadActors>("actors").Actors.Find(a => a.Type == RashRoadActors.Kind.SmallAnimal);
        // The animal is put on the centre line, where Ride keeps the bike; riding to 100 s and
        // then running with no input to 110 s must see the race finished.
        animal.Lane = animal.PreviousLane = 0; game.Ride(100).Run(110);
        Assert.Equal(RashRaceState.Phase.Finished, game.Race.State); Assert.Equal("Results", game.Screen); Assert.Equal(1, game.Get<RashAudio>("audio").Count(37));
        // The expected cash is worked from the final place, so the test holds whatever place the
        // ride reaches: a prize of P leaves 1000 + P.
        int place = game.Race.Place, cash = 1000 + RashBikeCatalog.Prize(place, 1);
        Assert.Equal(cash, game.Garage.Cash); Assert.Equal("PRIZE", game.Get<RashGarage.Receipt>("receipt").Label);
        // Qualification must follow the place exactly: qualified at 3rd or better, not qualified
        // below that.
        Assert.Equal(place <= 3, game.Get<RashCampaignProgress>("progress").Qualified(1, 0));
        game.Run(game.Now + 1, game.At(.5, "key tap Return"));
        // Leaving the results brings back the menu with country 1 selected.
        Assert.Equal(("Menu", 1), (game.Screen, game.Get<int>("country")));
        // The restarted game continues from the prefs written here, so the cash and the count of
        // completed races must carry over.
        using var next = game.Restart();
        Assert.Equal(cash, next.Garage.Cash); Assert.Equal(1, next.Get<RashPlayerProfile>("profile").stats.racesCompleted);
    }

    [Fact] public void AStoppedRiderIsBustedByTheOfficerWhoArrivesRidingAndADestroyedBikePaysRepairs() {
        // The gas is held until 12.4 s, then A is held in its place, leaving the rider stopped for
        // the police.
        using var game = new Game().StartRace().Run(13, "6.1 key down S", "12.4 key up S", "12.4 key down A"); var police = game.Get<RashPolice>("police");
        // Until returns once the police are active, or at 70 s.
        game.Until(70, () => police.Active);
        // The officer must arrive riding: Active, with Rider.Down at 0.
        Assert.Equal((true, 0f), (police.Active, police.Rider.Down));
        game.Until(70, () => game.Race.State != RashRaceState.Phase.Running);
        // The race must end BUSTED without the officer ever having fallen.
        Assert.Equal(("BUSTED", 0), (game.Race.GameOverReason, police.Rider.Falls));
        // A is released, and 4.5 s later the finish scene must show the arrest.
        game.Run(game.Now + 4.5, game.At(0, "key up A"));
        Assert.Equal("Finish", game.Screen); Assert.Equal(RashFinishScene.Outcome.Arrest, game.Get<RashFinishScene>("finishScene").Category);
        // The arrest takes 200 of the 1000 cash and counts one bust.
        Assert.Equal(800, game.Garage.Cash); Assert.Equal(1, game.Get<RashPlayerProfile>("profile").stats.busted);
        // Four Returns over this run and the next lead from the finish scene back into a race.
        game.Run(game.Now + 2, game.At(.5, "key tap Return"), game.At(1, "key tap Return"), game.At(1.5, "key tap Return"));
        game.Run(game.Now + 1, game.At(.2, "key tap Return"));
        Assert.Equal("Racing", game.Screen);
        game.Run(game.Now + 3.5);
        // CrashPlayer(100) is called up to six times, seven seconds apart; the loop stops early
        // once the race is no longer running.
        for (int crash = 0; crash < 6 && game.Race.State == RashRaceState.Phase.Running; crash++) { game.Race.CrashPlayer(100); game.Run(game.Now + 7); }
        game.Run(game.Now + 6);
        Assert.Equal("BIKE DESTROYED", game.Race.GameOverReason); Assert.Equal(RashFinishScene.Outcome.Wreck, game.Get<RashFinishScene>("finishScene").Category);
        // Repairs are a tenth of bike 0's price, cut to whole tens by integer division: a price of
        // 2345 gives 234·10 = 2340, then 23·10 = 230, so cash falls from 800 to 570.
        Assert.Equal(800 - RashBikeCatalog.Get(0).price / 10 * 10 / 100 * 10, game.Garage.Cash);
    }

    [Fact] public void ResultsOfACompletedLevelShowTheClearSceneAndMoveToTheNextLevel() {
        // Every country of level 1 is marked qualified in the 35-slot array, indexed by the
        // numbers in countries, so the next result completes the level.
        var qualified = new int[35]; foreach (int c in RashCampaignRules.Get(1).countries) qualified[c] = 1;
        // DownArrow and Return choose CONTINUE, two more Returns start the race, and the game then
        // runs on to 10 s.
        using var game = new Game(Game.Save(qualifications: qualified)).Run(6.5, "5.2 key tap DownArrow", "5.5 key tap Return", "5.8 key tap Return", "6.1 key tap Return").Run(10);
        // BustPlayer stands in for a race result; Return at 4.3 s then reaches the Results screen.
        game.Race.BustPlayer(); game.Run(game.Now + 4.5, game.At(4.3, "key tap Return"));
        Assert.Equal("Results", game.Screen);
        game.Run(game.Now + 1, game.At(.5, "key tap Return"));
        // Leaving these results goes to the clear scene, raises the level to 2 and records the
        // scene as shown for level 1.
        Assert.Equal("Finish", game.Screen); Assert.Equal(RashFinishScene.Outcome.LevelClear, game.Get<RashFinishScene>("finishScene").Category);
        Assert.Equal(2, game.Get<int>("level")); Assert.True(game.Get<RashCampaignProgress>("progress").ClearSceneShown(1));
        // Return from the clear scene goes to the menu.
        game.Run(game.Now + 1, game.At(.5, "key tap Return"));
        Assert.Equal("Menu", game.Screen);
    }

    [Fact] public void ABikeBoughtInTheShopRidesTheNextRaceWithItsNitro() {
        using var game = new Game(Game.Save(cash: 20000)).Run(6, "5.2 key tap DownArrow", "5.5 key tap Return");
        // The taps walk from the menu to the shop, buy bike 10 and leave with two Escapes.
        game.Run(game.Now + 6, game.At(.1, "key tap RightArrow"), game.At(.4, "key tap Return"), game.At(.7, "key tap RightArrow"), game.At(1, "key tap RightArrow"),
            game.At(1.3, "key tap Return"), game.At(1.6, "key tap Return"), game.At(1.9, "key tap RightArrow"), game.At(2.2, "key tap Return"), game.At(2.5, "key tap Escape"), game.At(2.8, "key tap Escape"));
        Assert.Equal("Menu", game.Screen); Assert.Equal(10, game.Garage.OwnedBike);
        using var next = game.Restart();
        // Bike 0 is traded in at half its price: for prices of 4000 and 9000, cash would be 20000
        // + 2000 − 9000 = 13000.
        Assert.Equal((10, 20000 + RashBikeCatalog.Get(0).price / 2 - RashBikeCatalog.Get(10).price), (next.Garage.OwnedBike, next.Garage.Cash));
        // Two Returns start the race, and Ride holds the gas until the speed exceeds bike 0's top
        // speed.
        next.Run(7, "6.3 key tap Return", "6.6 key tap Return").Ride(30, () => next.Get<float>("speed") > RashBikeCatalog.Build(0, 0).MaxSpeed);
        // The new bike arrives with its full number of nitro charges.
        var nitro = next.Get<RashNitro>("nitro"); Assert.Equal(RashBikeCatalog.Get(10).nitro, nitro.Charges);
        Assert.True(next.Get<float>("speed") > RashBikeCatalog.Build(0, 0).MaxSpeed);
        // A tap of S and then holding it must spend one nitro charge and take the speed past even
        // bike 10's own top speed.
        next.Run(next.Now + 3, next.At(.1, "key tap S"), next.At(.3, "key down S"));
        Assert.Equal(RashBikeCatalog.Get(10).nitro - 1, nitro.Charges); Assert.True(next.Get<float>("speed") > next.Garage.Stats.MaxSpeed);
    }

    [Fact] public void WithTheUnlimitedMoneyCheatAPurchaseLeavesTheCash() {
        using var game = new Game(Game.Save(cash: 20000)).Run(6, "5.2 key tap DownArrow", "5.5 key tap Return");
        string[] keys = { "DownArrow", "Return", "DownArrow", "DownArrow", "DownArrow", "DownArrow", "DownArrow", "DownArrow", "Return", "Return", "Escape", "Escape",
            "UpArrow", "RightArrow", "Return", "RightArrow", "RightArrow", "Return", "Return", "RightArrow", "Return" };
        // The 21 taps, 0.3 s apart from 0.1 s, turn the money cheat on and then buy bike 10 in the
        // shop.
        game.Run(game.Now + 8, keys.Select((k, i) => game.At(.1 + i * .3, "key tap " + k)).ToArray());
        // Export, the garage's save data, must still hold 20000 after bike 10 is bought.
        Assert.Equal((10, 20000), (game.Garage.OwnedBike, game.Garage.Export().cash));
    }

    [Fact] public void ACrashPulsesThePadUnlessVibrationIsTurnedOffInOptions() {
        // The neutral stick event at 0.5 s plugs in a gamepad, so Gamepad.current is set when the
        // crash pulses it.
        using var game = new Game().Run(1, "0.5 pad leftStick 0 0").StartRace().Ride(10);
        game.CarAhead().Ride(15, () => game.Race.PlayerRecovery != RashRaceState.Recovery.Riding);
        // Being thrown drives both motors at full speed.
        Assert.Equal((1f, 1f), (Gamepad.current.lowFrequencyMotorSpeed, Gamepad.current.highFrequencyMotorSpeed));
        string[] keys = { "Return", "DownArrow", "DownArrow", "A", "DownArrow", "Return", "UpArrow", "UpArrow", "Return", "Escape", "UpArrow", "Return", "Return" };
        // The 13 taps, 0.3 s apart, turn vibration off in the options and return to the race.
        game.Run(game.Now + 5, keys.Select((k, i) => game.At(.1 + i * .3, "key tap " + k)).ToArray());
        Assert.True(game.Get<RashPlayerProfile>("profile").vibrationDisabled);
        game.Ride(game.Now + 4).CarAhead().Ride(game.Now + 3, () => game.Race.PlayerRecovery != RashRaceState.Recovery.Riding);
        // A second throw, with vibration off, leaves the low-frequency motor at 0.
        Assert.Equal(RashRaceState.Recovery.Thrown, game.Race.PlayerRecovery); Assert.Equal(0f, Gamepad.current.lowFrequencyMotorSpeed);
    }

    [Fact] public void OptionsSaveTheNameAndColoursAndRecolourThePlayer() {
        using var game = new Game().Run(6, "5.2 key tap Return", "5.5 key tap DownArrow");
        // The taps edit the name and the rider colour; at the end the screen must still be
        // Options, with no controller setup open.
        game.Run(game.Now + 4, game.At(.1, "key tap Return"), game.At(.4, "key tap Return"), game.At(.7, "key tap UpArrow"), game.At(1, "key tap Return"),
            game.At(1.3, "key tap DownArrow"), game.At(1.6, "key tap DownArrow"), game.At(1.9, "key tap Return"), game.At(2.2, "key tap RightArrow"), game.At(2.5, "key tap Return"),
            game.At(2.8, "key tap DownArrow"), game.At(3.1, "key tap DownArrow"), game.At(3.4, "key tap Return"), game.At(3.7, "key tap Escape"));
        Assert.Equal(("Options", false), (game.Screen, game.Get<RashControllerInput>("input").SetupActive));
        game.Run(game.Now + 1, game.At(.1, "key tap Escape"));
        Assert.Equal("Menu", game.Screen);
        // The profile is read back as JSON from its PlayerPrefs key, so the edits must already
        // have been saved.
        var saved = JsonUtility.FromJson<RashPlayerProfile>(PlayerPrefs.GetString(RashPlayerProfile.AutoKey));
        Assert.Equal("QLAYER A", saved.name); Assert.Equal(1, saved.riderColor);
        var pixels = game.Get<Transform>("player").GetComponentsInChildren<RashRiderPixels>(true);
        // There must be more than one rider pixel part, and each must take the custom appearance.
        Assert.True(pixels.Length > 1); Assert.All(pixels, p => Assert.True(p.HasCustomAppearance));
    }

    [Fact] public void TheCheatLevelSelectSetsTheNextRaceAndItsCourse() {
        // Return pauses the race and DownArrow, DownArrow, A chooses to quit, as in
        // PauseStopsTheRaceAndQuitRaceReturnsToTheMenu, which brings back the menu.
        using var game = new Game().StartRace().Run(8, "7.2 key tap Return", "7.4 key tap DownArrow", "7.6 key tap DownArrow", "7.8 key tap A");
        game.Run(9, "8.5 key tap DownArrow");
        string[] keys = { "Return", "DownArrow", "DownArrow", "DownArrow", "DownArrow", "DownArrow", "DownArrow", "Return", "DownArrow", "Return", "RightArrow", "UpArrow", "Return", "Escape", "Escape", "UpArrow", "Return", "Return" };
        // The 18 taps reach the cheat level select, pick a country and a level, and start a race.
        game.Run(game.Now + 6, keys.Select((k, i) => game.At(.1 + i * .3, "key tap " + k)).ToArray());
        Assert.Equal("Racing", game.Screen);
        // RashCourse is static, so the selected course is read from it directly: country 1 and
        // level 2, with the race at stage level 2.
        Assert.Equal(1, RashCourse.CountryIndex); Assert.Equal(2, RashCourse.Level); Assert.Equal(2, game.Race.StageLevel);
        // Each traffic car's visual, found even when inactive, must be active in the hierarchy.
        Assert.All(game.Get<List<Transform>>("cars"), car => Assert.True(car.GetComponentInChildren<RashTrafficVisual>(true).gameObject.activeInHierarchy));
        // The actors must start at the course data's native distances mapped through
        // RashCourse.Distance, in order, followed by two more at StartDistance + 6 and at the
        // finish.
        Assert.Equal(RashCourse.Data.roadActors.Select(a => RashCourse.Distance(a.nativeDistance)).Append(RashRaceState.StartDistance + 6).Append(RashCourse.FinishDistance),
            game.Get<RashRoadActors>("actors").Actors.Select(a => a.StartDistance));
    }

    [Fact] public void PauseStopsTheRaceAndQuitRaceReturnsToTheMenu() {
        // The gas is held from 6.1 s, then Return at 9.5 s pauses the race.
        using var game = new Game().StartRace().Run(10, "6.1 key down S", "9.5 key tap Return");
        Assert.True(game.Get<bool>("paused"));
        // Two F1 taps while paused must leave pauseControls off, and Elapsed must not move during
        // the paused second.
        float elapsed = game.Race.Elapsed; game.Run(game.Now + 1, game.At(.2, "key tap F1"), game.At(.5, "key tap F1"));
        Assert.Equal(elapsed, game.Race.Elapsed); Assert.False(game.Get<bool>("pauseControls"));
        // DownArrow twice and then A pick the quit entry, which returns to the menu unpaused.
        game.Run(game.Now + 1, game.At(.2, "key tap DownArrow"), game.At(.4, "key tap DownArrow"), game.At(.6, "key tap A"));
        Assert.Equal("Menu", game.Screen); Assert.False(game.Get<bool>("paused"));
    }

    [Fact] public void AUsbPadPressedOnAMenuIsSetUpSavedAndThenSelects() {
        // Button 3 on a USB joystick, pressed on the menu, must open the controller setup.
        using var game = new Game().Run(6, "5.2 key tap Return", "5.5 joy tap button3");
        Assert.True(game.Get<RashControllerInput>("input").SetupActive);
        // Four buttons, then the stick right and down, each followed by centring, and a final
        // button3: the setup must finish, and the last press must select the Track screen.
        game.Run(game.Now + 6, game.At(.3, "joy tap button3"), game.At(.6, "joy tap button2"), game.At(.9, "joy tap button1"), game.At(1.2, "joy tap button8"),
            game.At(1.5, "joy stick 1 0"), game.At(1.8, "joy stick 0 0"), game.At(2.1, "joy stick 0 -1"), game.At(2.4, "joy stick 0 0"), game.At(3, "joy tap button3"));
        Assert.False(game.Get<RashControllerInput>("input").SetupActive);
        // The mapping is stored in the prefs file under a RASH_PAD_ key as JSON inside a string,
        // hence the escaped quotes: the file text must contain brake\":\"button3.
        Assert.Contains("RASH_PAD_", File.ReadAllText(game.Prefs)); Assert.Contains("brake\\\":\\\"button3", File.ReadAllText(game.Prefs));
        Assert.Equal("Track", game.Screen);
    }

    [Fact] public void TheLaunchCheckPassesTheTitleSyncThenJudgesThePlaceholderArt() {
        string output = Path.Combine(Path.GetTempPath(), "rash-smoke-" + Path.GetRandomFileName());
        // dotnet runs the player assembly with --seconds 40 and the game's smoke-test switches;
        // the output folder is a fresh name under the temp folder, removed afterwards.
        var run = Process.Start(new ProcessStartInfo("dotnet", $"\"{typeof(PlayerHost).Assembly.Location}\" --seconds 40 -rash-smoke-test -rash-smoke-output \"{output}\"") { RedirectStandardOutput = true, RedirectStandardError = true });
        // Standard output and standard error are joined into one log before the exit code is read.
        string log = run.StandardOutput.ReadToEnd() + run.StandardError.ReadToEnd(); run.WaitForExit(); if (Directory.Exists(output)) Directory.Delete(output, true);
        Assert.Contains("RASH_TITLE_SYNC_PASS", log); Assert.Contains("Standalone rendered a flat screen", log);
        // With the placeholder art the run must end with exit code 1, even though the title sync
        // passed.
        Assert.Equal(1, run.ExitCode);
    }

    [Fact] public void EveryCourseBuildsItsRoadAndStartsARace() {
        // 7 countries by levels 1 to 5 give 35 courses, each selected through the static
        // RashCourse.
        for (int country = 0; country < 7; country++) for (int level = 1; level <= 5; level++) {
            RashCourse.Select(country, level);
            var asphalt = RashRoadGeometry.Strip("Asphalt", RashCourse.FinishDistance, -7.7f, 7.7f, 0);
            // The asphalt mesh must have more than 4 vertices, and the course must have at least
            // one junction.
            Assert.True(asphalt.vertices.Length > 4 && RashCourse.Intersections.Length > 0);
            // The CrossDash results are not checked: every junction must simply build without
            // throwing.
            foreach (float junction in RashCourse.Intersections) RashRoadGeometry.CrossDash(RashRoadGeometry.Intersection(junction), junction, 20);
            // The race advances 3 seconds of countdown before stepping, so it can be Running at
            // the end.
            var race = new RashRaceState(RashCourse.FinishDistance); race.SetStageLevel(level); race.AdvanceCountdown(3);
            var police = new RashPolice(); police.ConfigureCoursePatrol(country, RashCourse.FinishDistance); police.Reset(); var cross = new RashCrossTraffic();
            // 120 steps of 1/60 s cover two seconds while the player's distance rises from 18 by
            // one per step; the police and the cross traffic are stepped on the same clock.
            for (int frame = 0; frame < 120; frame++) { race.Step(1 / 60f, 18 + frame, 0, 50, RashCourse.Curvature); police.Step(1 / 60f, race, 50); cross.Step(1 / 60f, 18 + frame); }
            // Integer division: one or two junctions give one crossing car, and three or four give
            // two.
            Assert.Equal(RashRaceState.Phase.Running, race.State); Assert.Equal(cross.Cars.Count, (RashCourse.Intersections.Length + 1) / 2);
        }
    }
}
