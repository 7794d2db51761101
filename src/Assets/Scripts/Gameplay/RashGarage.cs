/*
 * Holds the player's cash, owned bike and upgrade bits, optionally saved as JSON in PlayerPrefs.
 * Each successful purchase or settlement calls Changed, which increments Version, rebuilds Stats
 * from the catalog and saves when persisting. Buy trades in the current bike, BuyUpgrade sets one
 * bit, and Settle applies a prize or penalty once per race id. With UnlimitedMoney, Cash reports
 * MaxCash and stored cash is never reduced.
 */
using System;
using UnityEngine;



public sealed class RashGarage
{
    public const int MaxCash = 327_670;
    [Serializable] public sealed class SaveData
    {
        public int version = 1, cash = 1000, bike, upgrades;
    }
    public sealed class Receipt { public string Label; public int Delta, Cash; }
    public const string SaveKey = "RASH_GARAGE_V1";
    private readonly bool persist;
    private SaveData state;
    private string lastRace;
    public Receipt LastReceipt { get; private set; }
    public int Version { get; private set; }
    public bool UnlimitedMoney { get; set; }
    public int Cash => UnlimitedMoney ? MaxCash : state.cash;
    /// <summary>
    /// The JSON round trip hands back a separate copy, so callers cannot change the live state.
    /// </summary>
    public SaveData Export() => JsonUtility.FromJson<SaveData>(JsonUtility.ToJson(state));
    public void Store() => Changed();

    public int OwnedBike => state.bike;
    public int Upgrades => state.upgrades;
    public RashBikeCatalog.Bike Bike => RashBikeCatalog.Get(OwnedBike);
    public RashBikeCatalog.Stats Stats { get; private set; }
    /// <summary>
    /// This is half the price, truncated to tens: a price of 12345 gives 1234/2=617, then 6170.
    /// </summary>
    public int TradeIn => Bike.price / 10 / 2 * 10;
    /// <summary>
    /// Bit 8 (upgrade 3) lowers crash damage to 75%. Build in the catalog ignores this bit.
    /// </summary>
    public float CrashDamageScale => (Upgrades & 8) != 0 ? 0.75f : 1f;
    public RashGarage(bool persist = false, SaveData initial = null)
    {
        this.persist = persist;
        if (initial != null) state = JsonUtility.FromJson<SaveData>(JsonUtility.ToJson(initial));
        else if (persist && PlayerPrefs.HasKey(SaveKey))
        {
            try { state = JsonUtility.FromJson<SaveData>(PlayerPrefs.GetString(SaveKey)); }
            catch { state = null; }
        }
        // A missing, unparsable or different-version save falls back to the defaults: 1000 cash,
        // bike 0 and no upgrades.
        if (state == null || state.version != 1) state = new SaveData();
        state.cash = Mathf.Clamp(state.cash, 0, MaxCash);
        state.bike = Mathf.Clamp(state.bike, 0, 14);
        // Only the four upgrade bits survive.
        state.upgrades &= 15;
        Stats = RashBikeCatalog.Build(OwnedBike, Upgrades);
    }
    private void Changed()
    {
        Version++;
        Stats = RashBikeCatalog.Build(OwnedBike, Upgrades);
        if (!persist) return;
        PlayerPrefs.SetString(SaveKey, JsonUtility.ToJson(state));
        PlayerPrefs.Save();
    }
    public bool CanBuy(int bike) => bike >= 0 && bike < 15 && bike != OwnedBike &&
        Cash + TradeIn >= RashBikeCatalog.Get(bike).price;
    public bool Buy(int bike)
    {
        if (!CanBuy(bike)) return false;
        // The trade-in value is credited before the new price is taken. The purchase then clears
        // all upgrades.
        if (!UnlimitedMoney) state.cash = Cash + TradeIn - RashBikeCatalog.Get(bike).price;
        state.bike = bike;
        state.upgrades = 0;
        Changed();
        return true;
    }
    public bool BuyUpgrade(int upgrade)
    {
        // Each upgrade can be bought once. Its bit is 1 << upgrade.
        if (upgrade < 0 || upgrade > 3 || (Upgrades & (1 << upgrade)) != 0) return false;
        int price = RashBikeCatalog.UpgradePrice(OwnedBike, upgrade);
        if (Cash < price) return false;
        if (!UnlimitedMoney) state.cash -= price;
        state.upgrades |= 1 << upgrade;
        Changed();
        return true;
    }
    public Receipt Settle(string raceId, int place, int level, bool finished, string reason)
    {
        // Only the most recent race id is remembered. A repeat call returns the earlier receipt
        // without charging again.
        if (lastRace == raceId) return LastReceipt;
        lastRace = raceId;
        // A bust fines 200 per level, clamped 1–5, so level 3 costs 600. Repairs on a 15000 bike
        // cost (15000/10*10/100)*10 = 1500.
        int delta = finished ? RashBikeCatalog.Prize(place, level) : reason == "BUSTED" ?
            -Mathf.Clamp(level, 1, 5) * 200 : -(Bike.price / 10 * 10 / 100) * 10;
        int before = state.cash;
        if (!UnlimitedMoney) state.cash = Mathf.Clamp(Cash + delta, 0, MaxCash);
        LastReceipt = new Receipt { Label = finished ? "PRIZE" : reason == "BUSTED" ? "FINE" : "REPAIRS",
            Delta = state.cash - before, Cash = Cash };
        Changed();
        return LastReceipt;
    }
}
