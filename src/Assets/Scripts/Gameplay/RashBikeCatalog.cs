/*
 * Loads the bike table from a JSON resource once and turns a bike index plus an upgrade bitmask
 * into a stats object. Get clamps any index to 0–14. Build copies the bike's engine and handling
 * arrays and scales them with fixed-point factors, one set per upgrade bit. UpgradePrice and Prize
 * read their coefficients, payouts and level multipliers from the same cached library.
 */
using System;
using UnityEngine;


public static class RashBikeCatalog
{
    [Serializable] public sealed class Bike
    {
        public int index, category, price, horsepower, pounds, nitro, sourceEngine;
        public string name;
        public int[] engine, handling;
    }
    [Serializable] public sealed class Library
    {
        public Bike[] bikes;
        public int[] upgradeCoefficients;
        public int[] payouts;
        public int[] levelMultipliers;
    }
    public sealed class Stats
    {
        public int[] Engine;
        public int[] Handling;
        /// <summary>
        /// Engine[0] is the number of gear thresholds, which are stored from Engine[7] on, so this
        /// reads the entry just past the last threshold and converts it from game units with
        /// 58/12100.
        /// </summary>
        public float MaxSpeed => Engine[7 + Engine[0]] * 58f / 12100f;
        public float Steering => Mathf.Clamp(Handling[4] / 2048f * Handling[3] / 32f * 350f / Handling[0],
            0.55f, 1.8f);
        public float Response => Handling[3] / 32f * 350f / Handling[0];
        public float Centering => Handling[2] / 24f;
        public float Slip => Handling[1] / 224f;
        public int Nitro => Handling[7];
        public float Acceleration(float speed)
        {
            float gameSpeed = speed * 12100f / 58f;
            int gear = 0;
            while (gear < Engine[0] && gameSpeed >= Engine[7 + gear]) gear++;
            return Engine[1 + gear] * 19f / 34f * AccelerationPacing;
        }
    }
    private static Library data;
    public const float AccelerationPacing = 0.628f;
    public static Library Data => data ?? (data = JsonUtility.FromJson<Library>(
        Resources.Load<TextAsset>("RoadRash3/Shop/catalog").text));
    public static Bike Get(int index) => Data.bikes[Mathf.Clamp(index, 0, 14)];
    public static Stats Build(int index, int upgrades)
    {
        Bike bike = Get(index);
        var stats = new Stats { Engine = (int[])bike.engine.Clone(), Handling = (int[])bike.handling.Clone() };
        // 0x0ccc/65536 is about 5%. The loop starts at 1 so the gear count in Engine[0] is left
        // alone, while the accelerations and thresholds all grow; for example, 1000 becomes 1000 +
        // (3276000>>16) = 1049.
        if ((upgrades & 1) != 0) for (int i = 1; i < stats.Engine.Length; i++)
                stats.Engine[i] += stats.Engine[i] * 0x0ccc >> 16;
        if ((upgrades & 4) != 0) stats.Handling[1] -= stats.Handling[1] * 0x4000 >> 16;
        // 0x1999 is about 10%: this bit lowers Handling[0], [2] and [1] and raises Handling[3],
        // which together raise Response and Steering.
        if ((upgrades & 2) != 0)
        {
            stats.Handling[0] -= stats.Handling[0] * 0x1999 >> 16;
            stats.Handling[2] -= stats.Handling[2] * 0x1999 >> 16;
            stats.Handling[3] += stats.Handling[3] * 0x1999 >> 16;
            stats.Handling[1] -= stats.Handling[1] * 0x1999 >> 16;
        }
        return stats;
    }
    public static int UpgradePrice(int bike, int upgrade)
    {
        // Upgrade 3 has a flat price that does not depend on the bike.
        if (upgrade == 3) return Data.upgradeCoefficients[3] * 10;
        // Multiplication binds tighter than >>. A price of 20000 gives (2000*coefficient)>>16, and
        // the result is then scaled back up by 10.
        return (Get(bike).price / 10 * Data.upgradeCoefficients[upgrade] >> 16) * 10;
    }
    /// <summary>
    /// Places outside 1–15 pay nothing. The level is clamped to multiplier slots 0–4, so levels 5
    /// and above share the last slot.
    /// </summary>
    public static int Prize(int place, int level) => place >= 1 && place <= 15 ?
        Data.payouts[place] * Data.levelMultipliers[Mathf.Clamp(level - 1, 0, 4)] : 0;
}
