/*
 * Runs the shop menu as a state machine that Input drives once per frame. Page 0 is the home grid,
 * page 1 the bike list and page 2 the upgrades. Input returns true to leave the shop, and
 * purchases go through a YES/NO confirmation that opens on NO.
 */
using UnityEngine;
public sealed class RashShop{
    public static readonly string[] UpgradeNames={"PERFORMANCE","SUSPENSION","TIRES","PROTECTION"};
public int Page,Category,Cursor,HomeSelection;
public bool Confirm,Yes;
public string Message="";
public bool Purchased{get;private set;}
/// <summary>
/// There are five bikes per category, and the cursor is clamped to 4. For example, Category 2 with
/// Cursor 1 gives bike 11.
/// </summary>
public int SelectedBike=>Category*5+Mathf.Min(Cursor,4);
public void Open(){Page=Category=Cursor=HomeSelection=0;Confirm=false;Message="";Purchased=false;}
/// <summary>
/// On the upgrade page slots 1 and 3 swap between cursor order and grid layout. The mapping undoes
/// itself, so GridCursor mirrors it.
/// </summary>
public static int GridSlot(int cursor,bool upgrade)=>upgrade&&(cursor==1||cursor==3)?4-cursor:cursor;
public static int GridCursor(int slot,bool upgrade)=>upgrade&&(slot==1||slot==3)?4-slot:slot;
public bool Input(RashGarage garage,int horizontal,int vertical,bool select,bool back){
 Purchased=false;
 // While the confirmation panel is open the cursor keys toggle YES/NO.
 if(Confirm){if(horizontal!=0||vertical!=0)Yes=!Yes;if(back){Confirm=false;return false;}if(select){if(Yes){Purchased=Page==1?garage.Buy(SelectedBike):garage.BuyUpgrade(Cursor);Message=Purchased?"PURCHASE COMPLETE":"NOT ENOUGH CASH";}Confirm=false;}return false;}
 if(back){if(Page==0)return true;Cursor=Page==1?Category:3;HomeSelection=Cursor;Page=0;Message="";return false;}
 // The bike page is two columns of three. Horizontal moves jump by 3 mod 6, and vertical moves
 // wrap within a column.
 if(Page==1){if(horizontal!=0)Cursor=(Cursor+3)%6;if(vertical!=0)Cursor=Cursor/3*3+(Cursor%3+vertical+3)%3;}
 else{int slot=GridSlot(Cursor,Page==2);if(horizontal!=0)slot=slot<3?(slot+horizontal+3)%3:slot==3?4:3;if(vertical!=0)slot=slot<3?(slot==2?4:3):(slot==3?0:2);Cursor=GridCursor(slot,Page==2);if(Page==0&&Cursor<4)HomeSelection=Cursor;}
 if(horizontal!=0||vertical!=0)Message="";
 if(!select)return false;
 if(Page==0){if(Cursor==4)return true;if(Cursor==3)Page=2;else{Category=Cursor;Page=1;}Cursor=0;}
 else if(Cursor==(Page==1?5:4)){Cursor=Page==1?Category:3;HomeSelection=Cursor;Page=0;}
 else if(Page==1&&SelectedBike==garage.OwnedBike||Page==2&&(garage.Upgrades&(1<<Cursor))!=0)Message="ALREADY OWNED";
 else if(Page==1?!garage.CanBuy(SelectedBike):garage.Cash<RashBikeCatalog.UpgradePrice(garage.OwnedBike,Cursor))Message="NOT ENOUGH CASH";
 else{Confirm=true;Yes=false;Message="";}
 return false;}
}
