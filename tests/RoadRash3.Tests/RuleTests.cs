/*
 * Checks the game's rules by driving its real classes directly with xUnit: the signed save file,
 * garage money and bike purchases, campaign placings, bike stats drawn from the catalog data,
 * nitro and off-road riding, the crash-recovery state machine, the shop and options menus, and
 * controller input and rumble. Each class sets up its own objects and asserts on worked numbers.
 * Tests that touch PlayerPrefs or input devices call EngineLoop.Reset first, and InputFeed and
 * EngineLoop.Frame stand in for device input and frame advance. Some expectations link across
 * classes: the "BUSTED" and "BIKE DESTROYED" reasons that end a race are the same strings that
 * Settle turns into fines and repairs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using UnityEngine;
using Xunit;
using R = RashRaceState.Recovery;

namespace RoadRash3.Tests;

public class SaveGameRules
{
    /// <summary>
    /// A new snapshot on each call, so a test can mutate its copy. The name is lowercase, too long
    /// and holds '$', the colour is above range and stats is null, so Decode has every player
    /// repair to make. Trace: drop "$$", uppercase to "ACE OF SPADES!", cut to ten characters,
    /// giving "ACE OF SPA".
    /// </summary>
    static RashSaveGame.Snapshot Full() => new RashSaveGame.Snapshot
    {
        level = 5, country = 6, weapon = 5, adviserGrudge = 2, completedScenes = 3, qualifications = new[] { 1, 0, 3 },
        garage = new RashGarage.SaveData { cash = 327670, bike = 14, upgrades = 15 }, player = new RashPlayerProfile { name = "ace$$ of spades!", riderColor = 9, stats = null },
    };

    [Fact] // every field at its upper limit survives; the player is validated (name cleaned, colour clamped, stats restored)
    public void RoundTripValidatesThePlayer()
    {
        Assert.True(RashSaveGame.Decode(RashSaveGame.Encode(Full()), out var s));
        Assert.Equal((5, 6, 5, 2, 3), (s.level, s.country, s.weapon, s.adviserGrudge, s.completedScenes));
        Assert.Equal((327670, 14, 15), (s.garage.cash, s.garage.bike, s.garage.upgrades));
        Assert.Equal(new[] { 1, 0, 3 }, s.qualifications);
        // The colour 9 comes back as 6, and the null stats come back rebuilt.
        Assert.Equal(("ACE OF SPA", 6, true), (s.player.name, s.player.riderColor, s.player.stats != null));
    }

    [Fact] // digest mismatch
    public void TamperedPayloadIsRefused()
    {
        // Inside the envelope the payload is itself a JSON string, so its quotes appear escaped.
        // The Replace edits the payload's level from 5 to 4 and leaves the stored digest as it
        // was.
        string text = RashSaveGame.Encode(Full()), level = "\\\"level\\\":";
        Assert.False(RashSaveGame.Decode(text.Replace(level + "5", level + "4"), out var s));
    }

    [Theory] // a range clause, and the missing garage and player, under a valid digest
    [InlineData("level")] [InlineData("player")] [InlineData("garage")]
    public void OutOfRangeIsRefused(string field)
    {
        var s = Full();
        // Encode signs whatever it is given, so a refusal here has to come from Decode's range and
        // presence checks: level 6 is one past Full's top of 5.
        switch (field) { case "level": s.level = 6; break; case "player": s.player = null; break; default: s.garage = null; break; }
        Assert.False(RashSaveGame.Decode(RashSaveGame.Encode(s), out var d));
    }

    [Fact] // bad envelope or bad signed payload: false, no throw
    public void MalformedJsonIsRefused()
    {
        // A correct SHA-256 of "{bad", so the last envelope gets past the digest and fails only
        // when its payload is parsed. The other inputs are not JSON, an array, empty and a literal
        // null.
        string digest = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("{bad")));
        foreach (string text in new[] { "{not json", "[1,2]", "", "null", "{\"version\":1,\"payload\":\"{bad\",\"sha256\":\"" + digest + "\"}" })
            Assert.False(RashSaveGame.Decode(text, out _), text);
    }
}

public class GarageRules
{
    /// <summary>
    /// The false first argument gives a garage that never writes PlayerPrefs, seeded with the given
    /// cash, bike and upgrades.
    /// </summary>
    static RashGarage With(int cash, int bike = 0, int upgrades = 0) => new RashGarage(false, new RashGarage.SaveData { cash = cash, bike = bike, upgrades = upgrades });

    [Fact] // Prize(place, level); a race id pays once
    public void PrizeIsPaidOncePerRace()
    {
        var g = With(1000);
        var r = g.Settle("uk/3/1", 2, 3, true, null); // 750 x 3
        Assert.Equal(("PRIZE", 2250, 3250), (r.Label, r.Delta, r.Cash));
        // The same race id returns the very same result object, even with a different place and
        // level, and pays nothing more.
        Assert.Same(r, g.Settle("uk/3/1", 1, 5, true, null));
        Assert.Equal(3250, g.Cash);
        // A new id pays again: first place at level 1 is 1000.
        Assert.Equal(3250 + 1000, g.Settle("uk/3/2", 1, 1, true, null).Cash);
    }

    [Fact] // fine 200 x level (max 5); repairs price/100 x 10; cash >= 0
    public void LostRaceCostsFineOrRepairs()
    {
        // A lost race at level 4: the fine is 200 x 4 = 800, and 1000 - 800 leaves 200.
        var r = With(1000).Settle("a", 9, 4, false, "BUSTED");
        Assert.Equal(("FINE", -800, 200), (r.Label, r.Delta, r.Cash));
        // A wreck bills repairs from the owned bike's price: 6500 / 100 x 10 = 650, and 5000 - 650
        // = 4350.
        r = With(5000, 5).Settle("b", 16, 1, false, "BIKE DESTROYED"); // VIPER 600, $6500
        Assert.Equal(("REPAIRS", -650, 4350), (r.Label, r.Delta, r.Cash));
        // Level 7 is capped at 5, so the fine would be 1000, but the delta is cut to the 500 on
        // hand and cash stops at 0.
        r = With(500).Settle("c", 16, 7, false, "BUSTED");
        Assert.Equal((-500, 0), (r.Delta, r.Cash));
    }

    [Fact] // unlimited money: stored cash untouched
    public void UnlimitedMoneyLeavesCash()
    {
        var g = With(1000); g.UnlimitedMoney = true;
        Assert.Equal(0, g.Settle("a", 1, 5, true, null).Delta); g.Settle("b", 16, 5, false, "BUSTED");
        Assert.True(g.Buy(14));
        // Cash reports MaxCash, while Export still holds the untouched 1000.
        Assert.Equal((RashGarage.MaxCash, 1000), (g.Cash, g.Export().cash));
    }

    [Fact] // trade-in = half the price; a new bike has no upgrades
    public void BuyCountsTradeIn()
    {
        Assert.False(With(1299).CanBuy(1)); // RUSTBUCKET trades in at 500, MULE costs 1800
        // 1300 plus the 500 trade-in is exactly 1800, so the MULE is affordable. Bike 0 is already
        // owned, and 15 lies past index 14, the top bike that reload clamps to.
        var g = With(1300, 0, 3);
        Assert.False(g.CanBuy(0)); Assert.False(g.CanBuy(15));
        Assert.True(g.Buy(1));
        // Trade-in plus cash was spent exactly, and the three upgrades on the old bike are
        // dropped.
        Assert.Equal((0, 1, 0), (g.Cash, g.OwnedBike, g.Upgrades));
    }

    [Fact] // (price/10 x coefficient >> 16) x 10, protection 1500; once each; stats rebuilt
    public void UpgradesAreBoughtOnce()
    {
        var g = With(1000); // RUSTBUCKET performance: (100 x 6554 >> 16) x 10 = 100
        Assert.True(g.BuyUpgrade(0));
        // Upgrades is a bit set, and bit 0 is now set. The engine value rises by 60 x 3276 =
        // 196560, and >> 16 gives 2.
        Assert.Equal((900, 1, 62), (g.Cash, g.Upgrades, g.Stats.Engine[1])); // 60 + (60 x 0x0ccc >> 16)
        // Index 0 again is refused as already owned. Indices 3 and 4 are refused too, and no cash
        // moves.
        Assert.False(g.BuyUpgrade(0)); Assert.False(g.BuyUpgrade(3)); Assert.False(g.BuyUpgrade(4));
        Assert.Equal(900, g.Cash);
    }

    [Fact] // RASH_GARAGE_V1 only when persisting; reload clamped; bad JSON: new garage
    public void PersistsToPlayerPrefs()
    {
        EngineLoop.Reset();
        // A garage built without the flag settles a race but writes no key.
        new RashGarage().Settle("a", 1, 1, true, null);
        Assert.False(PlayerPrefs.HasKey("RASH_GARAGE_V1"));
        new RashGarage(true).Settle("a", 1, 1, true, null);
        // The persisting garage starts at 1000 and wins 1000. A second instance reads the 2000
        // back from PlayerPrefs.
        Assert.Equal(2000, new RashGarage(true).Cash);
        // Stored values past every limit clamp to 327670, bike 14 and upgrades 15 rather than
        // failing the load.
        PlayerPrefs.SetString("RASH_GARAGE_V1", "{\"version\":1,\"cash\":999999,\"bike\":20,\"upgrades\":31}");
        var g = new RashGarage(true);
        Assert.Equal((327670, 14, 15), (g.Cash, g.OwnedBike, g.Upgrades));
        PlayerPrefs.SetString("RASH_GARAGE_V1", "{bad");
        g = new RashGarage(true);
        // An unparsable entry falls back to a fresh garage: 1000 cash, bike 0.
        Assert.Equal((1000, 0), (g.Cash, g.OwnedBike));
    }
}

public class CampaignProgressRules
{
    [Fact] // complete = every country of the level placed 1-3
    public void LevelCompletesWhenEveryCountryQualifies()
    {
        var p = new RashCampaignProgress();
        int[] countries = RashCampaignRules.Get(3).countries;
        // Places cycle 1, 2, 3 over all but the last country. The last country gets 4, which does
        // not count as qualified.
        for (int i = 0; i < countries.Length - 1; i++) p.Record(3, countries[i], 1 + i % 3);
        p.Record(3, countries[^1], 4);
        Assert.False(p.Complete(3));
        // Recording 3 improves on 4, which qualifies the final country.
        p.Record(3, countries[^1], 3);
        Assert.True(p.Complete(3));
        Assert.False(p.Complete(2));
    }

    [Fact] // only a better place replaces; outside 1-16 ignored
    public void OnlyBetterPlacesAreKept()
    {
        var p = new RashCampaignProgress();
        // 9 is worse than the stored 2 and is dropped. 0 and 17 are outside 1-16 and are ignored.
        p.Record(2, 1, 2); p.Record(2, 1, 9); p.Record(2, 1, 0); p.Record(2, 1, 17);
        // Export is five levels of seven countries, indexed (level - 1) x 7 + country, so level 2,
        // country 1 sits at 8.
        Assert.Equal(2, p.Export()[7 + 1]);
        p.Record(2, 1, 1);
        Assert.Equal(1, p.Export()[7 + 1]);
    }

    [Fact] // -1 per race down to 0; a provocation sets it
    public void AdviserGrudgeDecays()
    {
        var p = new RashCampaignProgress();
        // Select is lazy, so the contacts are recorded only when ToArray enumerates it. A nonzero
        // value sets the grudge, and zero lowers it by one, down to 0.
        var seen = new[] { 3, 0, 0, 3, 0, 0, 0, 0 }.Select(provoked => { p.RecordAdviserContact(provoked); return p.AdviserGrudge; });
        Assert.Equal(new[] { 3, 2, 1, 3, 2, 1, 0, 0 }, seen.ToArray());
    }

    [Fact] // round trip; bad length or place clears; clamps; clear-scene bits
    public void ExportRestoreAndClearScenes()
    {
        var p = new RashCampaignProgress();
        p.Record(1, 0, 1); p.Record(5, 6, 16); p.Record(3, 4, 2);
        var q = new RashCampaignProgress();
        // Restore takes places, grudge and a clear-scene bit mask. 5 sets bits 0 and 2, so scenes
        // 1 and 3 show and scene 2 does not.
        q.Restore(p.Export(), 2, 5);
        Assert.Equal(p.Export(), q.Export());
        Assert.Equal((2, true, false, true), (q.AdviserGrudge, q.ClearSceneShown(1), q.ClearSceneShown(2), q.ClearSceneShown(3)));
        // 34 entries is the wrong length, so every place is cleared. The grudge of 7 comes back as
        // 3, and the scenes value of 64 comes back as 0.
        q.Restore(new int[34], 7, 64);
        Assert.All(q.Export(), v => Assert.Equal(0, v));
        Assert.Equal((3, 0), (q.AdviserGrudge, q.CompletedScenes));
        // A correct length keeps valid entries: 17 and -1 become 0, and 16 survives.
        var bad = new int[35]; bad[0] = 17; bad[1] = -1; bad[2] = 16;
        q.Restore(bad);
        Assert.Equal(new[] { 0, 0, 16 }, q.Export().Take(3));
        q.MarkClearScene(9);
        Assert.Equal((true, false), (q.ClearSceneShown(5), q.ClearSceneShown(4)));
    }

    [Fact] // next unqualified, wrapping; all qualified: the next
    public void NextUnqualifiedSkipsQualified()
    {
        var p = new RashCampaignProgress();
        foreach (int c in new[] { 1, 2, 6, 0 }) p.Record(1, c, 1);
        // From 0 the search reaches 3. From 5 it skips 6, wraps past 0, 1 and 2, and also lands on
        // 3.
        Assert.Equal((3, 3, 3), (p.NextUnqualified(0, 1), p.NextUnqualified(5, 1), p.FirstUnqualified(1)));
        foreach (int c in new[] { 3, 4, 5 }) p.Record(1, c, 2);
        // With all seven countries qualified, the search just returns the next country after 3.
        Assert.Equal(4, p.NextUnqualified(3, 1));
    }
}

public class DataRules
{
    // Shop/catalog.json RUSTBUCKET engine [5,60,51,42,33,24,15,2020,4040,6060,8080,10100,12120]
    [Fact] // speed = top threshold x 58/12100; accel = gear value x 19/34 x .628
    public void StatsFollowTheCatalog()
    {
        var s = RashBikeCatalog.Build(0, 0);
        // Speed scales the top threshold, 12120, by 58/12100.
        Assert.Equal(12120 * 58f / 12100f, s.MaxSpeed, 4);
        // Upgrade bit 0 adds 12120 x 3276 >> 16 = 605 to the thresholds, giving 12725.
        Assert.Equal(12725 * 58f / 12100f, RashBikeCatalog.Build(0, 1).MaxSpeed, 4); // + 12120 x 0x0ccc >> 16
        float Accel(int v) => v * 19f / 34f * .628f;
        // At standstill the first gear value, 60, applies.
        Assert.Equal(Accel(60), s.Acceleration(0f), 4);
        // 5000 is converted into speed units, so it falls between the 4040 and 6060 thresholds and
        // picks the value 42.
        Assert.Equal(Accel(42), s.Acceleration(5000 * 58f / 12100f), 4); // between 4040 and 6060: gear 2
        // 100 is above 12120 x 58/12100, about 58.1, so the last value, 15, applies.
        Assert.Equal(Accel(15), s.Acceleration(100f), 4); // past every threshold: gear 5
    }

    // Campaign/rules.json: slot 4 is engine 7 ([5,67,..,17,..,13540]) at level 1, 19 ([5,82,..,20,..,16420]) at 5
    [Fact] // vs the slot's level-1 rider
    public void CampaignPaceComparesWithLevelOne()
    {
        // Level 1 is the baseline, so both ratios are 1.
        Assert.Equal((1f, 1f), (RashCampaignRules.PaceRatio(1, 4), RashCampaignRules.AccelerationRatio(1, 4, 0f)));
        // Pace compares the top thresholds of the slot's engine at level 5 and at level 1.
        Assert.Equal(16420f / 13540f, RashCampaignRules.PaceRatio(5, 4), 4);
        Assert.Equal(82f / 67f, RashCampaignRules.AccelerationRatio(5, 4, 0f), 4);
        // At speed 100 both engines are past their last threshold, so their last gear values are
        // compared.
        Assert.Equal(20f / 17f, RashCampaignRules.AccelerationRatio(5, 4, 100f), 4);
    }
}

public class RidingRules
{
    [Fact] // 18.75/s to the floor; never speeds up
    public void OffRoadSlowsTowardTheFloor()
    {
        // Speed falls 18.75 per second of dt.
        Assert.Equal(60f - 18.75f, RashOffRoad.Step(60f, 1f), 4);
        // The drop never goes below SpeedFloor, a speed already under the floor is left alone, and
        // a negative dt does not raise speed.
        Assert.Equal((RashOffRoad.SpeedFloor, 20f, 60f), (RashOffRoad.Step(40f, 1f), RashOffRoad.Step(20f, 1f), RashOffRoad.Step(60f, -1f)));
    }

    /// <summary>
    /// Tap reports a press dt seconds after the previous step, with gas held unless told otherwise.
    /// Wait lets 5 s pass without a press, enough to use up a boost.
    /// </summary>
    static void Tap(RashNitro n, float dt, bool gas = true, bool brake = false) => n.Step(dt, true, gas, brake, true);
    static void Wait(RashNitro n) => n.Step(5f, false, true, false, true);

    [Fact] // 2nd tap within .3 s: 5 s, one charge; ignored while boosting or empty
    public void DoubleTapSpendsCharges()
    {
        var n = new RashNitro(); n.Reset(2);
        Tap(n, .1f); Assert.False(n.Started);
        // The second tap comes 0.25 s after the first, inside 0.3 s, so a boost starts: one charge
        // is spent and 5 s remain.
        Tap(n, .25f); Assert.True(n.Started);
        Assert.Equal((1, 5f), (n.Charges, n.Remaining));
        // Double taps during a running boost neither start a new one nor spend a charge.
        Tap(n, .1f); Tap(n, .1f); Assert.False(n.Started);
        Wait(n); Tap(n, .1f); Tap(n, .1f); Assert.True(n.Started);
        // Zero charges left: the double tap does nothing, and Remaining stays 0 after the Wait.
        Wait(n); Tap(n, .1f); Tap(n, .1f); Assert.False(n.Started);
        Assert.Equal((0, 0f), (n.Charges, n.Remaining));
    }

    [Fact] // not on a slow tap (new window), without gas, or braking
    public void NitroNeedsAQuickGasDoubleTap()
    {
        var n = new RashNitro(); n.Reset(3);
        // 0.5 s is too slow, so that press opens a new window, and the next tap 0.2 s later
        // completes it.
        Tap(n, .1f); Tap(n, .5f); Assert.False(n.Started);
        Tap(n, .2f); Assert.True(n.Started);
        // Reset restores three charges after the boost started above.
        n.Reset(3); Tap(n, .1f); Tap(n, .1f, gas: false); Assert.False(n.Started);
        n.Reset(3); Tap(n, .1f); Tap(n, .1f, brake: true); Assert.False(n.Started);
        Tap(n, .1f); Assert.False(n.Started); // the brake forgot the first tap
        Assert.Equal(3, n.Charges);
    }
}

public class RaceStateRules
{
    /// <summary>
    /// The 3 s countdown is run at once so the race is already in its running phase.
    /// </summary>
    static RashRaceState Race() { var s = new RashRaceState(RashRaceState.DefaultFinishDistance, new RashInventory()); s.AdvanceCountdown(3); return s; }
    static void Step(RashRaceState s, float dt) => s.Step(dt, s.PlayerDistance, s.PlayerLane, 0f, _ => 0f);
    /// <summary>
    /// 3.8 by 1.5 has length sqrt(16.69), about 4.085, so walking back at 10 per second takes about
    /// 0.41 s.
    /// </summary>
    static readonly float WalkBack = new Vector2(3.8f, 1.5f).magnitude / 10f; // ThrowOffset / PlayerReturnSpeed

    [Fact] // phases; no crash while down nor 1.5 s after remounting
    public void CrashRecoveryAndGrace()
    {
        var s = Race(); s.LifetimeStats = new RashLifetimeStats();
        // A crash at 0.5 is refused as too slow.
        Assert.False(s.CrashPlayer(.5f));
        Assert.True(s.CrashPlayer(40f));
        // Health falls 40 x 0.28 = 11.2, to 88.8.
        Assert.Equal((100f - 40f * .28f, 1), (s.BikeHealth, s.LifetimeStats.wrecks));
        var seen = new List<R> { s.PlayerRecovery };
        // The fixed phases take 2.8 s, then the walk back, then 0.9 s, about 4.11 s in all. The
        // loop also checks that no crash is accepted while the rider is off the bike.
        float t = 0f, remount = 2.8f + WalkBack + .9f;
        while (s.PlayerRecovery != R.Riding && t < 10f)
        {
            Assert.False(s.CrashPlayer(40f));
            Step(s, .05f); t += .05f;
            if (seen[^1] != s.PlayerRecovery) seen.Add(s.PlayerRecovery);
        }
        Assert.Equal(new[] { R.Thrown, R.Prone, R.GettingUp, R.Dazed, R.Running, R.Pickup, R.Riding }, seen);
        // Phases are sampled every 0.05 s, so riding is seen up to one step late.
        Assert.InRange(t, remount - .001f, remount + .051f);
        // Grace after remounting lasts beyond 1.4 s, and the further 0.2 s step takes it past 1.5
        // s, so the next crash is accepted.
        while (t < remount + 1.4f) { Assert.False(s.CrashPlayer(40f)); Step(s, .05f); t += .05f; }
        Step(s, .2f);
        Assert.True(s.CrashPlayer(40f));
    }

    [Fact] // walk 5/s, bike leashed at 30.48; let go: back to the bike
    public void WalkingLeashesTheBike()
    {
        var s = Race();
        s.CrashPlayer(40f);
        s.WalkInput = new Vector2(1f, 0f);
        // The first step passes the 2.8 s of fixed phases, leaving 0.1 s of walking, and the
        // second adds 6 s. Walking from the 3.8 throw point gives 3.8 + 5 x 6.1.
        Step(s, 2.9f); Step(s, 6f);
        Assert.Equal(R.Running, s.PlayerRecovery);
        Assert.Equal(3.8f + 5f * 6.1f, s.FootPosition.x, 2);
        // The bike is dragged along at exactly BikeLeash behind the rider.
        Assert.Equal(RashRaceState.BikeLeash, Vector2.Distance(s.FootPosition, s.BikePosition), 2);
        Vector2 bike = s.BikePosition;
        s.WalkInput = Vector2.zero;
        // With no input the rider goes back to the bike at 10 per second, so 30.48 takes 3.048 s:
        // still running at 3 s, picking up at 3.1 s.
        Step(s, 3f); Assert.Equal(R.Running, s.PlayerRecovery); // 30.48 at 10/s
        Step(s, .1f); Assert.Equal(R.Pickup, s.PlayerRecovery);
        Step(s, .9f); Assert.Equal(R.Riding, s.PlayerRecovery);
        // On remount the rider is placed at the bike: x is the lane, y is the distance.
        Assert.Equal((bike.x, bike.y), (s.PlayerLane, s.PlayerDistance));
    }

    [Fact] // bike health 0: explodes, game over
    public void DestroyedBikeEndsTheRace()
    {
        var s = Race(); s.BikeCrashDamageScale = 6f; // 18 x 6 > 100
        s.CrashPlayer(100f);
        // The damage exceeds 100, and health stops at 0 instead of going negative.
        Assert.Equal(0f, s.BikeHealth);
        Step(s, 2.8f + WalkBack + .1f);
        // Once the rider reaches the wrecked bike it explodes, but the race phase is still
        // Running.
        Assert.Equal((R.Exploding, RashRaceState.Phase.Running), (s.PlayerRecovery, s.State));
        Step(s, 1.2f);
        // The reason string is the one Settle turns into repairs.
        Assert.Equal((RashRaceState.Phase.GameOver, "BIKE DESTROYED"), (s.State, s.GameOverReason));
    }

    [Fact] // only while running; counted as busted, not a wreck
    public void BustEndsTheRace()
    {
        var s = new RashRaceState(RashRaceState.DefaultFinishDistance, new RashInventory()) { LifetimeStats = new RashLifetimeStats() };
        s.BustPlayer();
        // Before the countdown ends a bust is ignored and not counted.
        Assert.Equal((RashRaceState.Phase.Countdown, 0), (s.State, s.LifetimeStats.busted));
        s.AdvanceCountdown(3f); s.BustPlayer();
        Assert.Equal((RashRaceState.Phase.GameOver, "BUSTED", R.Thrown), (s.State, s.GameOverReason, s.PlayerRecovery));
        Assert.Equal((1, 0), (s.LifetimeStats.busted, s.LifetimeStats.wrecks));
        // After game over no further crash is accepted.
        Assert.False(s.CrashPlayer(40f));
    }
}

public class ShopRules
{
    [Fact] // back: sub page -> home, home -> leave
    public void BackReturnsHomeThenLeaves()
    {
        var g = new RashGarage(); var shop = new RashShop(); shop.Open();
        // Input returns true only when the shop should close. Here right moves to category 1 and
        // select opens it.
        Assert.False(shop.Input(g, 1, 0, false, false)); Assert.False(shop.Input(g, 0, 0, true, false));
        Assert.Equal((1, 1), (shop.Page, shop.Category));
        // Back from a sub page returns home with the cursor still on the category just left.
        Assert.False(shop.Input(g, 0, 0, false, true));
        Assert.Equal((0, 1), (shop.Page, shop.Cursor));
        Assert.True(shop.Input(g, 0, 0, false, true));
    }

    [Fact] // buy needs YES; owned / too dear get a message
    public void BuyingNeedsConfirmation()
    {
        var g = new RashGarage(false, new RashGarage.SaveData { cash = 10000 }); var shop = new RashShop(); shop.Open();
        void In(int h, int v, bool select) => shop.Input(g, h, v, select, false);
        // Right moves to SPORT BIKES, select opens it, and select on its first bike asks for
        // confirmation.
        In(1, 0, false); In(0, 0, true); In(0, 0, true); // SPORT BIKES, VIPER 600 ($6500)
        Assert.True(shop.Confirm);
        // The prompt opens on NO, so a plain select declines and nothing changes.
        In(0, 0, true); // NO
        Assert.Equal((false, 0, 10000), (shop.Confirm, g.OwnedBike, g.Cash));
        In(0, 0, true); In(1, 0, false); In(0, 0, true); // YES
        // 10000 plus the 500 trade-in for the starting bike, minus 6500, leaves 4000.
        Assert.Equal((true, "PURCHASE COMPLETE", 5, 10000 + 500 - 6500), (shop.Purchased, shop.Message, g.OwnedBike, g.Cash));
        In(0, 0, true);
        Assert.Equal(("ALREADY OWNED", false), (shop.Message, shop.Confirm));
        // The trade-in is now half of the VIPER's 6500, and 4000 + 3250 is below the 9500 price.
        In(0, 1, false); In(0, 1, false); In(0, 0, true); // FALCON 900: 9500 > 4000 + 3250 trade-in
        Assert.Equal(("NOT ENOUGH CASH", false, 5), (shop.Message, shop.Confirm, g.OwnedBike));
    }
}

public class OptionsRules
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets fresh options, profile
    /// and inventory.
    /// </summary>
    readonly RashOptions o = new RashOptions(); readonly RashPlayerProfile p = new RashPlayerProfile(); readonly RashInventory inv = new RashInventory();
    string In(int h = 0, int v = 0, bool select = false, bool back = false) => o.Input(p, inv, h, v, select, back);
    /// <summary>
    /// Item jumps the cursor to a root entry and selects it. In returns the action string, or null
    /// when nothing leaves the menu.
    /// </summary>
    string Item(int cursor) { o.Cursor = cursor; return In(select: true); }

    [Fact] // root answers; sound steps the multiplier
    public void RootAndSound()
    {
        Assert.Equal(("exit", "exit", "controller", "profile"), (In(back: true), Item(9), Item(4), Item(8)));
        Assert.True(p.vibrationDisabled);
        Item(1);
        var m = new List<float>();
        // Even steps select and odd steps press right. Each returns "sound", and the music
        // multiplier walks a fixed ladder that wraps from 10 back to 1.
        for (int k = 0; k < 6; k++) { Assert.Equal("sound", In(h: k % 2, select: k % 2 == 0)); m.Add(o.MusicMultiplier); }
        Assert.Equal(new[] { 1f, 1.2f, 2f, 5f, 10f, 1f }, m);
        Assert.Null(In(back: true));
        Assert.Equal(RashOptions.View.Root, o.Page);
    }

    [Fact] // money, level select, weapon into the inventory
    public void Cheats()
    {
        inv.HeldWeapon = RashWeapon.Crowbar;
        Item(6);
        Assert.Equal(("money", true), (In(select: true), o.UnlimitedMoney));
        // Right on the money row switches the cheat back off.
        Assert.Equal(("money", false), (In(h: 1), o.UnlimitedMoney));
        Assert.Equal("enterLevel", In(v: 1, select: true));
        In(h: -1); In(v: -1);
        // Selecting starts the chosen country and level and returns to the cheats page.
        Assert.Equal(("level", 6, 2, RashOptions.View.Cheats), (In(select: true), o.Country, o.Level, o.Page));
        Assert.Null(In(v: 1, select: true));
        // The weapon row writes straight into the inventory: right moves from the crowbar to the
        // cattle prod, and two downs reach None.
        In(h: 1); Assert.Equal(RashWeapon.CattleProd, inv.HeldWeapon);
        In(v: 1); In(v: 1); Assert.Equal(RashWeapon.None, inv.HeldWeapon);
    }

    [Fact] // only after YES
    public void NewGameAndLoadNeedYes()
    {
        Item(7);
        // The new-game prompt opens on NO, so an immediate select gives null.
        Assert.Null(In(select: true));
        Item(7); In(h: 1);
        Assert.Equal("newgame", In(select: true));
        o.Page = RashOptions.View.Load; o.LoadYes = false;
        // With LoadYes false, a move down changes the choice, and select then returns "load".
        In(v: 1);
        Assert.Equal("load", In(select: true));
    }

    [Fact] // up = next NameCharacter, down = previous, wrapping; back cancels
    public void NameEditing()
    {
        string chars = RashPlayerProfile.NameCharacters;
        // -1 on the vertical axis moves the first letter to the next character, and back restores
        // the old name with a message.
        Item(0); In(v: -1);
        Assert.Null(In(back: true));
        Assert.Equal(("PLAYER A", "NAME CHANGE CANCELLED"), (p.name, o.Message));
        // Left from the first slot wraps to the last slot of the ten-character field. Down turns
        // the blank there into the last character of NameCharacters.
        Item(0); In(v: -1); In(h: -1); In(v: 1);
        Assert.Equal("profile", In(select: true));
        Assert.Equal(chars[chars.IndexOf('P') + 1] + "LAYER A " + chars[^1], p.name);
    }
}

public class ControllerInputRules
{
    /// <summary>
    /// Frame advances the engine frame and then polls, passing the menu flag for both mode
    /// arguments.
    /// </summary>
    static void Frame(RashControllerInput input, bool menu = false) { EngineLoop.Frame(); input.Poll(menu, menu); }
    static RashControllerInput Fresh() { EngineLoop.Reset(); return new RashControllerInput(); }
    /// <summary>
    /// A temp path is created and then deleted, so the prefs file exists only once something saves
    /// to it.
    /// </summary>
    static string Prefs() { EngineLoop.Reset(); string f = Path.GetTempFileName(); File.Delete(f); return PlayerPrefs.FilePath = f; }

    [Fact] // Down one frame, Held while pressed
    public void DownIsAnEdgeHeldALevel()
    {
        var input = Fresh();
        InputFeed.Pad("rightTrigger", 1); Frame(input);
        // The right trigger drives KeyCode.S, and pad input leaves KeyboardActive false.
        Assert.Equal((true, true, false), (input.Down(KeyCode.S), input.Held(KeyCode.S), input.KeyboardActive));
        Frame(input);
        Assert.Equal((false, true), (input.Down(KeyCode.S), input.Held(KeyCode.S)));
        InputFeed.Pad("rightTrigger", 0); Frame(input);
        Assert.False(input.Held(KeyCode.S));
    }

    [Fact] // south selects in menus only; no gas edge in menus
    public void PadButtonsDependOnMode()
    {
        var input = Fresh();
        // In menu mode south reports both a select and a down on KeyCode.A.
        InputFeed.Pad("buttonSouth", 1); Frame(input, true);
        Assert.Equal((true, true), (input.SelectPressed, input.Down(KeyCode.A)));
        InputFeed.Pad("buttonSouth", 0); Frame(input);
        // Pressed again outside menus, south gives no KeyCode.A edge.
        InputFeed.Pad("buttonSouth", 1); Frame(input);
        Assert.False(input.Down(KeyCode.A));
        // In menus the trigger counts as held but yields no down edge.
        InputFeed.Pad("buttonSouth", 0); InputFeed.Pad("rightTrigger", 1); Frame(input, true);
        Assert.Equal((false, true), (input.Down(KeyCode.S), input.Held(KeyCode.S)));
    }

    [Fact] // saved RASH_PAD_ profile maps gas and the (inverted) stick
    public void JoystickSetupSavesAMapping()
    {
        string file = Prefs();
        var input = new RashControllerInput(); input.BeginSetup();
        // Each push is one frame pressed, then one frame released, so setup sees a separate edge
        // per control.
        void Push(string control, float x, float y = 0) { InputFeed.Joystick(control, x, y); Frame(input); InputFeed.Joystick(control, 0); Frame(input); }
        // Buttons are taken in order: brake, gas, attack and start.
        Push("button1", 1); Push("button2", 1); Push("button3", 1); Push("button4", 1);
        Assert.Equal(4, input.SetupPhase);
        // The stick goes right, then up. Its up reading is -y, and that is stored as inverted.
        Push("stick", 1, 0); Push("stick", 0, -1); // this stick reports up as -y
        Assert.False(input.SetupActive);
        string saved = JsonDocument.Parse(File.ReadAllText(file)).RootElement.EnumerateObject().Single(e => e.Name.StartsWith("RASH_PAD_")).Value.GetString();
        Assert.StartsWith("{\"brake\":\"button1\",\"gas\":\"button2\",\"attack\":\"button3\",\"start\":\"button4\",\"movement\":\"stick\"", saved);
        var next = new RashControllerInput();
        // A fresh controller loads the saved profile: button2 gives gas on KeyCode.S, and -y on
        // the stick reads as up.
        InputFeed.Joystick("button2", 1); InputFeed.Joystick("stick", 0, -1); Frame(next);
        Assert.Equal((true, false, true), (next.Held(KeyCode.S), next.Held(KeyCode.A), next.Down(KeyCode.UpArrow)));
        File.Delete(file);
    }

    [Fact] // Escape: nothing saved
    public void EscapeCancelsSetup()
    {
        string file = Prefs();
        var input = new RashControllerInput(); input.BeginSetup();
        InputFeed.Joystick("button1", 1); Frame(input);
        Assert.Equal(1, input.SetupPhase);
        InputFeed.Key(KeyCode.Escape, true); Frame(input);
        Assert.False(input.SetupActive);
        // Save after a cancelled setup still creates no file, so the cancel wrote no prefs.
        PlayerPrefs.Save();
        Assert.False(File.Exists(file));
    }

    [Fact] // Disconnected for one poll
    public void RemovedPadReportsDisconnectedOnce()
    {
        var input = Fresh();
        InputFeed.Pad("rightTrigger", 1); Frame(input);
        // The pad was in use, so its removal is reported once on the next poll and cleared on the
        // one after.
        InputFeed.PadRemove(); Frame(input);
        Assert.True(input.Disconnected);
        Frame(input);
        Assert.False(input.Disconnected);
    }
}

public class HapticsRules
{
    [Fact] // a pulse runs the pad's motors for its duration; vibration off (not allowed) stops them at once
    public void PulseLastsItsDurationAndStopsWhenNotAllowed()
    {
        EngineLoop.Reset(); var haptics = new RashHaptics();
        // Feeding a button creates the pad that Gamepad.current then returns.
        InputFeed.Pad("buttonSouth", 0); EngineLoop.Frame(); var pad = UnityEngine.InputSystem.Gamepad.current;
        haptics.Pulse(.4f, .9f, .2f); haptics.Step(pad, .1f, true);
        Assert.Equal((.4f, .9f), (pad.lowFrequencyMotorSpeed, pad.highFrequencyMotorSpeed));
        // 0.25 s now exceeds the 0.2 s pulse, so both motors stop.
        haptics.Step(pad, .15f, true);
        Assert.Equal((0f, 0f), (pad.lowFrequencyMotorSpeed, pad.highFrequencyMotorSpeed));
        haptics.Pulse(1, 1, .3f); haptics.Step(pad, .01f, false);
        Assert.Equal((0f, 0f), (pad.lowFrequencyMotorSpeed, pad.highFrequencyMotorSpeed));
        // The pulse stopped by the disallowed step does not come back when vibration is allowed
        // again.
        haptics.Step(pad, .01f, true);
        Assert.Equal(0f, pad.lowFrequencyMotorSpeed);
    }
}
