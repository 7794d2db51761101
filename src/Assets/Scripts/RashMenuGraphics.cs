/*
 * Draws the game's menu screens in software into one 320x224 pixel buffer and uploads that buffer
 * to a single point-filtered texture, which callers display. Each public screen method builds a
 * string key from everything it shows and passes it to Begin. When the key matches the last one
 * drawn, Begin makes the method return the previous texture unchanged. Otherwise the method starts
 * from a background or black, draws with the Fill, Border, Text and image helpers, and finishes
 * with Commit. Images, JSON clip data and pixel arrays are loaded from Resources on first use and
 * cached in the dictionaries and fields. The static rect helpers map 320x224 menu coordinates onto
 * the on-screen rectangle for pointer hit tests.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class RashMenuGraphics
{
    /// <summary>
    /// Logical menu resolution. All drawing coordinates below use this space with y growing
    /// downward, but pixels is stored bottom row first, so screen row y lives at index (Height - 1
    /// - y) * Width.
    /// </summary>
    public const int Width = 320, Height = 224;
    /// <summary>
    /// Glyph order in the font strips: glyph n occupies columns n*8 to n*8+7 of an 8-pixel-tall
    /// image, and characters not listed here are skipped when drawing.
    /// </summary>
    const string Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ ?!,.;:$()+-'=/";
    static readonly Color32 Black = new Color32(0,0,0,255), Red = new Color32(255,0,0,255), Blue = new Color32(0,0,109,255);
    /// <summary>
    /// main, shop and tracks are full-screen backgrounds; gold and blue are the selected and
    /// unselected font strips; pixels is the working frame that Commit uploads.
    /// </summary>
    Color32[] main, shop, tracks, gold, blue, pixels = new Color32[Width * Height];
    Dictionary<int, Color32[]> countryCards = new Dictionary<int, Color32[]>();
    Dictionary<string, Color32[]> pinImages = new Dictionary<string, Color32[]>();
    Dictionary<string, Texture2D> images = new Dictionary<string, Texture2D>();
    /// <summary>
    /// Pixel arrays keyed by motion frame index, so each animation frame is read from its texture
    /// once.
    /// </summary>
    Dictionary<int, Color32[]> motionPixels = new Dictionary<int, Color32[]>();
    MapPins pinLibrary;
    FlagLibrary flagLibrary;
    MenuMotion motion;
    /// <summary>
    /// Prompts use keyboard wording until SetPrompts replaces them.
    /// </summary>
    RashInputPrompts prompts = new RashInputPrompts(RashInputFamily.Keyboard);
    /// <summary>
    /// lastKey is the key of the frame now held in output; clearing it forces the next screen call
    /// to redraw. previewSource holds the idle rider sprite pixels once they have been read.
    /// </summary>
    string lastKey; Texture2D output; Color32[] previewSource;

    /// <summary>
    /// Shapes for JsonUtility; the field names must match the keys in the JSON resources.
    /// </summary>
    [Serializable] class MapPin { public string key; public int country, x, y, width, height; }
    [Serializable] class MapPins { public MapPin[] pins; }
    [Serializable] class FlagClip { public int country; public string[] frames; }
    [Serializable] class FlagLibrary { public int x, y, width, height; public float frameSeconds; public FlagClip[] clips; }
    [Serializable] class MenuMotion { public string[] frames; public float frameSeconds; }
    /// <summary>
    /// Loads a texture under RoadRash3/Menus once and caches the result, including a null one, so a
    /// missing asset is not looked up again.
    /// </summary>
    Texture2D Image(string path)
    {
        Texture2D value;
        if (!images.TryGetValue(path, out value))
        {
            value = Resources.Load<Texture2D>("RoadRash3/Menus/" + path);
            images[path] = value;
        }
        return value;
    }

    /// <summary>
    /// Picks the background animation frame for a time in seconds and returns its pixels, loading
    /// the clip description on the first call. With frameSeconds 0.1 and 12 frames, time 2.35 gives
    /// floor(23.5) = 23, and 23 % 12 = 11. The frame index goes out so Main can put it in its key.
    /// </summary>
    Color32[] MotionFrame(float time, out int frame)
    {
        if (motion == null)
            motion = JsonUtility.FromJson<MenuMotion>(Resources.Load<TextAsset>("RoadRash3/Menus/Motion/clip").text);
        frame = Mathf.FloorToInt(time / motion.frameSeconds) % motion.frames.Length;
        Color32[] value;
        if (!motionPixels.TryGetValue(frame, out value))
        {
            value = Image("Motion/" + motion.frames[frame]).GetPixels32();
            motionPixels[frame] = value;
        }
        return value;
    }

    /// <summary>
    /// Swaps the prompt wording. A change of input family clears lastKey, so the current screen is
    /// redrawn with the new button names even though its own key is unchanged.
    /// </summary>
    public void SetPrompts(RashInputPrompts value)
    {
        if (prompts.Family != value.Family)
            lastKey = null;
        prompts = value;
    }

    public Texture2D Texture { get { return output; } }

    /// <summary>
    /// Reads the backgrounds and both fonts up front and creates the one output texture that every
    /// screen reuses. Point filtering and clamping keep pixel edges sharp when the texture is
    /// scaled.
    /// </summary>
    public RashMenuGraphics()
    {
        main = Read("main"); shop = Read("shop"); tracks = Read("tracks"); gold = Read("font_gold"); blue = Read("font_blue");
        output = new Texture2D(Width, Height, TextureFormat.RGBA32, false) { name = "Original-style menus", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
    }

    static Color32[] Read(string name)
    { return Resources.Load<Texture2D>("RoadRash3/Menus/" + name).GetPixels32(); }

    /// <summary>
    /// Starts a frame unless key equals the last drawn key; in that case it returns false and the
    /// caller hands back output untouched. A background must hold at least Width*Height pixels.
    /// Without one the frame starts as transparent black.
    /// </summary>
    bool Begin(string key, Color32[] background = null)
    {
        if (key == lastKey) return false;
        lastKey = key;
        if (background != null) Array.Copy(background, pixels, pixels.Length);
        else Array.Clear(pixels, 0, pixels.Length);
        return true;
    }

    /// <summary>
    /// Uploads pixels to the texture. Apply(false) skips mipmap generation, which fits a texture
    /// created without mipmaps.
    /// </summary>
    Texture2D Commit()
    {
        output.SetPixels32(pixels);
        output.Apply(false);
        return output;
    }

    /// <summary>
    /// Fills a rectangle given by its top-left corner, clipped to the screen; a zero or negative
    /// width or height draws nothing.
    /// </summary>
    void Fill(int x, int y, int w, int h, Color32 color)
    {
        for (int j = Mathf.Max(0,y); j < Mathf.Min(Height,y+h); j++)
            for (int i = Mathf.Max(0,x); i < Mathf.Min(Width,x+w); i++)
                pixels[(Height - 1 - j) * Width + i] = color;
    }
    /// <summary>
    /// One-pixel outline inside the given rectangle, drawn as four clipped fills.
    /// </summary>
    void Border(int x,int y,int w,int h,Color32 color){ Fill(x,y,w,1,color); Fill(x,y+h-1,w,1,color); Fill(x,y,1,h,color); Fill(x+w-1,y,1,h,color); }
    /// <summary>
    /// Draws text through the prompt rewriter, upper-cased, as 8x8 glyphs spaced advance pixels
    /// apart, in gold when selected and blue otherwise. Unknown characters still advance.
    /// Transparent font pixels are skipped and each pixel is clipped. Font row (7 - row) is read
    /// because the strip is stored bottom row first.
    /// </summary>
    void Text(string text,int x,int y,bool selected=false,int advance=8){ text=prompts.Rewrite(text); Color32[] font=selected?gold:blue; int stride=Chars.Length*8; string normalized=text.ToUpperInvariant();
        for(int c=0;c<normalized.Length;c++){char ch=normalized[c];int glyph=Chars.IndexOf(ch);if(glyph>=0) for(int row=0;row<8;row++) for(int col=0;col<8;col++){int tx=x+col,ty=y+row;Color32 p=font[(7-row)*stride+glyph*8+col];if(p.a>0&&tx>=0&&tx<Width&&ty>=0&&ty<Height)pixels[(Height-1-ty)*Width+tx]=p;}x+=advance;}}
    /// <summary>
    /// Centres on the rewritten text length using x = (Width - length * advance) / 2, so PAUSED at
    /// advance 8 starts at (320 - 48) / 2 = 136. Text wider than the screen gets a negative x and
    /// is clipped on both sides.
    /// </summary>
    void Center(string text,int y,bool selected=true,int advance=8){ text=prompts.Rewrite(text); Text(text,(Width-text.Length*advance)/2,y,selected,advance);}
    /// <summary>
    /// Shared panel for the option and setup screens: the main background, a black box with a blue
    /// border, the title at y 60 and a blue rule under it at y 76.
    /// </summary>
    void Card(string title){ Array.Copy(main,pixels,pixels.Length); Fill(12,48,296,168,Black); Border(12,48,296,168,Blue); Center(title,60); Fill(24,76,272,1,Blue);}
    /// <summary>
    /// Title screen with one or two buttons, or a skip hint, plus an optional message band. Without
    /// a background it uses an intro frame. The background's name is part of the key, so switching
    /// frames triggers a redraw. The background must supply at least a full screen of pixels, since
    /// they are copied whole.
    /// </summary>
    public Texture2D Opening(bool hasContinue, int selected, string message="", Texture2D background=null, bool showButtons=true)
    {
        if (!background) background = Image("Intro/frame_072");
        if (!Begin("OPENING"+hasContinue+selected+message+background.name+showButtons, null)) return output;
        // Black band over the bottom 19 rows, behind the buttons or skip hint.
        Array.Copy(background.GetPixels32(), pixels, pixels.Length); Fill(0,205,Width,19,Black);
        if (showButtons)
        {
            int count=hasContinue?2:1;
            for(int i=0;i<count;i++){int y=OpeningY(i,hasContinue); if(i==selected) Border(92,y-1,136,9,Red);
                // The selected button names ENTER for keyboard and the family's select prompt
                // otherwise.
                string prompt=prompts.Family==RashInputFamily.Keyboard?"ENTER":prompts.Select; Center((i==0?"NEW GAME":"CONTINUE")+(i==selected?" - "+prompt:""),y,i==selected);}
        }
        else Center("PRESS "+prompts.Select+" TO SKIP",211,true,7);
        // A message gets its own black band above the buttons.
        if(message.Length>0){Fill(8,180,304,16,Black);Center(message,184,true,7);}
        return Commit();
    }
    /// <summary>
    /// Button rows: a lone NEW GAME sits at y 211; with CONTINUE the rows are 206 and 216.
    /// </summary>
    static int OpeningY(int index,bool hasContinue)
    {
        if(!hasContinue)return 211;return 206+index*10;
    }
    /// <summary>
    /// Screen-space hit box for an opening button, scaling the 92, y-1, 136x9 border by destination
    /// size over 320x224. For a 960x672 destination at x 0, y 0, button 0 with continue gives x
    /// 276, y 615 and size 408x27.
    /// </summary>
    public static Rect OpeningHitRect(int index,bool hasContinue,Rect destination)
    {
        return new Rect(destination.x+92f*destination.width/Width,destination.y+(OpeningY(index,hasContinue)-1)*destination.height/Height,
            136f*destination.width/Width,9f*destination.height/Height);
    }
    /// <summary>
    /// Main menu over the animated world map, or the static main image, with a blinking pin, player
    /// lines and a two-column item grid. A negative animationTime uses unscaled time, so pausing
    /// does not freeze the animation. pinBright flips every half second: clock 1.3 gives floor(2.6)
    /// = 2, which is even, so the red pin shows.
    /// </summary>
    public Texture2D Main(string country,int level,int cash,int selected,string[] items,float animationTime=-1f,string playerName="PLAYER A",bool animateBackground=true,bool completed=false)
    {
        float clock=animationTime<0f?Time.unscaledTime:animationTime;
        int motionFrame=0;Color32[] background=animateBackground?MotionFrame(clock,out motionFrame):main;
        bool pinBright=Mathf.FloorToInt(clock*2f)%2==0;
        if(!Begin("MAIN"+country+level+cash+selected+pinBright+playerName+motionFrame+completed,background))return output;
        MapLocation(country,pinBright);Text(RashPlayerProfile.CleanName(playerName),8,152,true);Text("$"+cash,112,152,true);Text("LEVEL:"+level,8,168,true);Text(completed?"WORLD TOUR COMPLETE":"NEXT RACE: "+country,completed?136:152,168,true);
        // Even items go in the left column at x 48 and odd ones at x 176, two per 16-pixel row
        // from y 184, so item 3 lands at 176, 200.
        for(int i=0;i<items.Length;i++){int x=i%2==0?48:176,y=184+i/2*16;if(i==selected)Border(x-7,y-5,112,18,Red);Text(items[i],x,y,i==selected,8);}Center(prompts.Select+" SELECT",216,false,7);return Commit();
    }
    /// <summary>
    /// Stamps the 8x8 country pin onto the map. The country is matched case-insensitively against
    /// catalog entries 0 to 6, and index 0 is used when none matches. pins.json must contain a pin
    /// for that index. Pin pixels are written without clipping, so each pin position must keep the
    /// pin on screen.
    /// </summary>
    void MapLocation(string country,bool bright)
    {
        if(pinLibrary==null)pinLibrary=JsonUtility.FromJson<MapPins>(Resources.Load<TextAsset>("RoadRash3/Menus/Pins/pins").text);
        int countryIndex=0;for(int i=0;i<7;i++)if(string.Equals(RashCountryCatalog.Get(i).name,country,StringComparison.OrdinalIgnoreCase))countryIndex=i;
        MapPin location=Array.Find(pinLibrary.pins,p=>p.country==countryIndex);
        string key=location.key+(bright?"_red":"_black");Color32[] pin;
        if(!pinImages.TryGetValue(key,out pin)){pin=Read("Pins/"+key);pinImages[key]=pin;}
        for(int y=0;y<8;y++)for(int x=0;x<8;x++){Color32 value=pin[(7-y)*8+x];if(value.a>0)pixels[(Height-1-location.y-y)*Width+location.x+x]=value;}
    }
    /// <summary>
    /// Track select: a country card with an animated flag, a level overlay, a qualified laurel, a
    /// miles readout and a grid of available countries. progress.Version is in the key, so changes
    /// in qualification cause a redraw. A null progress shows no marks.
    /// </summary>
    public Texture2D Track(string[] countries,int index,int level,RashCampaignProgress progress=null,float animationTime=-1f)
    {
        if(flagLibrary==null)flagLibrary=JsonUtility.FromJson<FlagLibrary>(Resources.Load<TextAsset>("RoadRash3/Menus/Flags/clips").text);
        // The flag frame uses the same floor(time / frameSeconds) % count scheme as the menu
        // motion, and the clip for index must exist.
        FlagClip clip=Array.Find(flagLibrary.clips,c=>c.country==index);int flag=Mathf.FloorToInt((animationTime<0f?Time.unscaledTime:animationTime)/flagLibrary.frameSeconds)%clip.frames.Length;
        Color32[] countryCard;
        // Country cards are cached per index and serve as the frame background, so each card must
        // supply a full screen of pixels.
        if(!countryCards.TryGetValue(index,out countryCard)){countryCard=Resources.Load<Texture2D>("RoadRash3/Menus/Tracks/"+RashCountryCatalog.Get(index).key).GetPixels32();countryCards[index]=countryCard;}
        if(!Begin("TRACK"+index+level+(progress==null?0:progress.Version)+"_"+flag,countryCard))return output;
        CopyImage(Image("Flags/"+clip.frames[flag]),flagLibrary.x,flagLibrary.y);
        // Level 1 is the card itself; higher levels overlay level_2 to level_5, and levels above 5
        // are clamped to level_5.
        if(level>1)CopyImage(Image("Tracks/level_"+Mathf.Clamp(level,1,5)),24,96);
        if(progress!=null&&progress.Qualified(level,index)){Laurel(4,108);Text("QUALIFIED",140,148,true);}
        Fill(0,160,Width,64,Black);
        Text(countries[index]+"  LEVEL "+level,8,168,true);
        // miles holds one entry per level for five levels, so level 7 reads index 4 and level 0
        // reads index 0. The invariant culture keeps a decimal point in every locale.
        Text(RashCountryCatalog.Get(index).miles[Mathf.Clamp(level-1,0,4)].ToString("0.0",System.Globalization.CultureInfo.InvariantCulture)+" MILES",240,168,true);
        // shown counts only available countries, so the grid has no gaps: three columns 104 pixels
        // apart and rows 12 pixels apart, which puts the fourth shown entry at 8, 196.
        int shown=0;
        for(int i=0;i<countries.Length;i++)
        {
            if(!RashCampaignProgress.Available(i,level))continue;
            int x=8+(shown%3)*104,y=184+(shown/3)*12;shown++;
            if(i==index)Border(x-4,y-2,100,11,Red);Text(countries[i],x,y,i==index);
            // A small green and yellow mark to the right of a qualified country's name.
            if(progress!=null&&progress.Qualified(level,i)){Fill(x+86,y+2,3,3,new Color32(109,219,36,255));Fill(x+87,y+1,1,5,new Color32(219,219,0,255));}
        }
        return Commit();
    }
    /// <summary>
    /// Draws a wreath of two mirrored five-leaf branches. Each leaf has a dark teal backing, a dark
    /// gold body and a light highlight offset toward the centre. The branches close in by one pixel
    /// every two leaves (offsets 6, 6, 5, 5, 4), above a gold stem.
    /// </summary>
    void Laurel(int x,int y){Color32 dark=new Color32(182,146,0,255),light=new Color32(255,219,36,255);
        for(int side=-1;side<=1;side+=2)for(int branch=0;branch<5;branch++){int bx=x+9+side*(6-branch/2),by=y+3+branch*3;
            Fill(bx-1,by-2,5,5,new Color32(0,36,36,255));Fill(bx,by,3,2,dark);Fill(bx+(side<0?1:-1),by-1,2,1,light);}
        Fill(x+7,y+18,6,2,new Color32(219,182,0,255));}
    /// <summary>
    /// Simpler single-bike shop page, keyed on bike, index and cash; index only affects the key.
    /// </summary>
    public Texture2D Shop(string bike,int index,int cash){if(!Begin("SHOP"+bike+index+cash,shop))return output;Text("PLAYER A",16,152,true);Text("CASH+TRADE $"+cash,128,152,true);Border(20,174,280,20,Red);Center(bike,180);Center("LEFT / RIGHT BROWSE",200,false);Center("ATTACK / ESC RETURN",212,false);return Commit();}
    /// <summary>
    /// Full shop screen driven by RashShop state: page 0 is home, page 1 the bike list and page 2
    /// the upgrades. Each page has its own artwork and lower panel, with a yes/no purchase box
    /// while Confirm is set. The key formats the garage and shop fields that decide what is drawn.
    /// </summary>
    public Texture2D Shop(RashGarage garage,RashShop state,string playerName="PLAYER A")
    {
        string key=string.Format("GARAGE{0}_{1}_{2}_{3}_{4}_{5}_{6}_{7}_{8}_{9}_{10}",garage.Version,garage.Cash,garage.OwnedBike,state.Page,state.Category,state.Cursor,state.HomeSelection,state.Confirm,state.Yes,state.Message,playerName);
        if(!Begin(key,shop))return output;
        // Home artwork follows the cursor over the first four entries and falls back to
        // HomeSelection when the cursor is on a later entry.
        if(state.Page==0)CopyImage(Image("Shop/home_"+(state.Cursor<4?state.Cursor:state.HomeSelection)),0,0);
        if(state.Page==1)CopyImage(Image("Shop/bike_"+state.SelectedBike),0,0);
        if(state.Page==2)CopyImage(Image("Shop/"+(state.Cursor<4?"upgrade_"+state.Cursor:"upgrades")),0,0);
        Fill(0,144,Width,80,Black);
        if(state.Page==0)
        {
            Text(playerName,40,152,true);Text("CASH+TRADE",128,152,true);Text("$"+(garage.Cash+garage.TradeIn),232,152,true);
        }
        else if(state.Page==2)
        {
            Center(playerName+": $"+garage.Cash,146,true,7);
        }
        else
        {
            Fill(0,140,Width,4,Black);Text(playerName,8,142,true,7);Text("CASH+TRADE $"+(garage.Cash+garage.TradeIn),132,142,true,7);
        }
        if(state.Confirm)
        {
            string name=state.Page==1?RashBikeCatalog.Get(state.SelectedBike).name:RashShop.UpgradeNames[state.Cursor];
            int price=state.Page==1?RashBikeCatalog.Get(state.SelectedBike).price:RashBikeCatalog.UpgradePrice(garage.OwnedBike,state.Cursor);
            Center("BUY "+name+"?",160,true,7);
            // Cash shown after the purchase. It is unchanged with unlimited money; otherwise it is
            // cash minus price, plus the trade-in only for bikes. Cash 1000, price 1500 and
            // trade-in 700 give 200.
            int debit=garage.UnlimitedMoney?garage.Cash:garage.Cash-price+(state.Page==1?garage.TradeIn:0);
            Center("$"+price+"   CASH AFTER $"+debit,174,true,7);
            Border(state.Yes?72:184,190,64,16,Red);Text("YES",88,194,state.Yes);Text("NO",200,194,!state.Yes);
            Center("BRAKE / START YES   ATTACK BACK",212,false,7);
        }
        else if(state.Page==1)
        {
            // Six slots in two columns of three. Slots 0 to 4 are bikes Category*5+slot and slot 5
            // is EXIT, so slot 4 sits at 168, 172.
            for(int row=0;row<6;row++)
            {
                int x=row<3?8:168,y=158+row%3*14;
                if(row==state.Cursor)Border(x-3,y-2,152,12,Red);
                Text(row==5?"EXIT":RashBikeCatalog.Get(state.Category*5+row).name,x,y,row==state.Cursor,7);
            }
            string message=state.Message;
            // With no message and a bike under the cursor, the line notes an owned bike and its
            // nitro charges; either part may be empty.
            if(message.Length==0&&state.Cursor<5)
            {RashBikeCatalog.Bike bike=RashBikeCatalog.Get(state.SelectedBike);message=(bike.index==garage.OwnedBike?"YOUR BIKE":"")+(bike.nitro>0?"  NITRO CHARGES "+bike.nitro:"");}
            Center(message,202,true,7);Center("BRAKE / START SELECT  ATTACK BACK",216,false,7);
        }
        else
        {
            // Home and upgrade pages share a five-item layout. GridSlot decides whether an item
            // sits on the upper row at 184 or the lower row at 200. The red box grows with the
            // label: 8 pixels per character plus 4 on each side.
            string[] labels=state.Page==0?new[]{"RAT BIKES","SPORT BIKES","SUPER BIKES","UPGRADES","EXIT"}:RashShop.UpgradeNames;
            int[] xs=state.Page==0?new[]{16,104,208,56,208}:new[]{8,56,248,136,208};
            for(int item=0;item<5;item++)
            {
                int y=RashShop.GridSlot(item,state.Page==2)<3?184:200;
                string text=state.Page==2&&item==4?"EXIT":labels[item];
                if(item==state.Cursor)Border(xs[item]-4,y-4,text.Length*8+8,16,Red);
                Text(text,xs[item],y,item==state.Cursor);
            }
            if(state.Page==2&&state.Cursor<4)
            {
                Text(RashOptions.UpgradeDescriptions[state.Cursor],16,162,true,7);
                string cost="$"+RashBikeCatalog.UpgradePrice(garage.OwnedBike,state.Cursor);
                Text(cost,304-cost.Length*7,162,true,7);
            }
            string selectMessage=state.Message;
            // Upgrades is a bit field with bit n set for upgrade n, so cursor 2 tests mask 4.
            if(selectMessage.Length==0&&state.Page==2&&state.Cursor<4
                &&(garage.Upgrades&(1<<state.Cursor))!=0)selectMessage="UPGRADE INSTALLED";
            Center(selectMessage.Length>0?selectMessage:"BRAKE SELECT  ATTACK BACK",216,selectMessage.Length>0,7);
        }
        return Commit();
    }
    /// <summary>
    /// Options screen built from fresh default states, with no save present.
    /// </summary>
    public Texture2D Options()
    {
        return Options(new RashOptions(),new RashPlayerProfile(),new RashGarage(false,null),new RashInventory(),false);
    }
    /// <summary>
    /// Options menu drawn as a Card with one body per View page. The key includes the profile
    /// fields and lifetime stats shown on its pages, so a change to any of them causes a redraw.
    /// </summary>
    public Texture2D Options(RashOptions state,RashPlayerProfile player,RashGarage garage,RashInventory inventory,bool hasSave)
    {
        RashLifetimeStats life=player.stats;
        string key=string.Format("OPTIONS_{0}_{1}_{2}_{3}_{4}_{5}_{6}_{7}_{8}_{9}_{10}_{11}_{12}_{13}_{14}_{15}_{16}_{17}_{18}_{19}_{20}_{21}_{22}",state.Page,state.Cursor,state.Character,state.Draft,state.Message,state.CheatCursor,state.Country,state.Level,state.LoadYes,state.UnlimitedMoney,inventory.HeldWeapon,player.name,player.riderColor,player.bikeColor,player.vibrationDisabled,state.MusicAttempts,hasSave,life.milesDriven,life.racesCompleted,life.hitsLanded,life.hitsReceived,life.wrecks,life.busted);
        if(!Begin(key))return output;
        // Any page not named earlier in the chain, Load included, gets the LOAD GAME? title.
        string title=state.Page==RashOptions.View.Root?"GAME OPTIONS":state.Page==RashOptions.View.Name?"SET NAME":state.Page==RashOptions.View.Sound?"SET SOUND":state.Page==RashOptions.View.RiderColor?"SET PLAYER COLOR":state.Page==RashOptions.View.BikeColor?"SET BIKE COLOR":state.Page==RashOptions.View.Stats?"LIFETIME STATS":state.Page==RashOptions.View.Cheats?"DEBUG CHEATS":state.Page==RashOptions.View.Level?"LEVEL SELECT":state.Page==RashOptions.View.Weapon?"CHOOSE WEAPON":state.Page==RashOptions.View.NewGame?"NEW GAME?":"LOAD GAME?";
        Card(title);
        if(state.Page==RashOptions.View.Root)
        {
            // Rows sit 9 pixels apart from y 80; item 8 shows the current vibration setting
            // instead of its catalog label.
            for(int i=0;i<RashOptions.Items.Length;i++){int y=80+i*9;if(i==state.Cursor)Border(32,y-2,256,10,Red);string item=i==8?"VIBRATION: "+(player.vibrationDisabled?"OFF":"ON"):RashOptions.Items[i];Text(item,40,y,i==state.Cursor,7);}
        }
        else if(state.Page==RashOptions.View.Name)
        {
            // Ten name slots sit 14 pixels apart from x 88. The draft is padded with spaces, which
            // draw as blank glyphs, and only its first ten characters are shown. Each slot has an
            // underline, and the slot being edited gets a red box.
            for(int i=0;i<10;i++){int x=88+i*14;Text(state.Draft.PadRight(10)[i].ToString(),x,100,true);Fill(x,111,8,1,Blue);if(i==state.Character)Border(x-3,96,14,20,Red);}
            Center("LEFT / RIGHT CHOOSE POSITION",134,false,7);Center("UP / DOWN CHANGE CHARACTER",148,false,7);
            Center("BRAKE / START SAVE NAME",170,true,7);Center("ATTACK / ESC CANCEL",184,false,7);
        }
        else if(state.Page==RashOptions.View.Sound)
        {
            Center("MUSIC: ON",96);Border(96,90,128,20,Red);Center("TURN MUSIC OFF?",126,false);Center("NO ENGINE NOISE. JUST THE MUSIC.",150,false,7);
        }
        else if(state.Page==RashOptions.View.RiderColor||state.Page==RashOptions.View.BikeColor)
        {
            int selected=state.Page==RashOptions.View.RiderColor?player.riderColor:player.bikeColor;
            for(int i=0;i<7;i++)
            {
                int y=84+i*14;
                if(i==selected)Border(28,y-2,144,12,Red);
                Text(RashOptions.Colors[i],36,y,i==selected);
            }
            AppearancePreview(player,202,84);
        }
        else if(state.Page==RashOptions.View.Stats)
        {
            string[] labels={"MILES DRIVEN","RACES COMPLETED","HITS LANDED","HITS RECEIVED","WRECKS","BUSTED"};
            string[] values={life.milesDriven.ToString("0.00",System.Globalization.CultureInfo.InvariantCulture),life.racesCompleted.ToString(),life.hitsLanded.ToString(),life.hitsReceived.ToString(),life.wrecks.ToString(),life.busted.ToString()};
            for(int i=0;i<6;i++){Text(labels[i],28,88+i*16,true,7);Text(values[i],216,88+i*16,true,7);}
        }
        else if(state.Page==RashOptions.View.Cheats)
        {
            string[] actions={"UNLIMITED MONEY: "+(state.UnlimitedMoney?"ON":"OFF"),"LEVEL SELECT","CHOOSE WEAPON","BACK"};
            for(int i=0;i<4;i++)
            {
                int y=90+i*22;
                if(i==state.CheatCursor)Border(28,y-3,264,15,Red);
                Text(actions[i],36,y,i==state.CheatCursor,7);
            }
        }
        else if(state.Page==RashOptions.View.Level)
        {
            Center(RashCountryCatalog.Get(state.Country).name,96);Center("LEVEL "+state.Level,120);
            Center("LEFT / RIGHT COUNTRY",148,false,7);Center("UP / DOWN LEVEL",162,false,7);Center("ORIGINAL LEVEL ROUTE",180,false,7);
        }
        else if(state.Page==RashOptions.View.Weapon)
        {
            Center(RashCombat.WeaponName(inventory.HeldWeapon),108);Center("LEFT / RIGHT OR UP / DOWN",140,false,7);Center("WEAPON IS HIDDEN UNTIL USED",164,false,7);
        }
        else if(state.Page==RashOptions.View.NewGame)
        {
            Center("START A FRESH GAME?",96,true,7);Center("RESETS CURRENT PROGRESS",116,false,7);Center("REPLACES YOUR CONTINUE SAVE",132,false,7);
            Border(state.LoadYes?72:184,152,64,16,Red);Text("YES",88,156,state.LoadYes);Text("NO",200,156,!state.LoadYes);
        }
        else if(state.Page==RashOptions.View.Load)
        {
            Center(hasSave?"RESTORE YOUR SAVED GAME?":"NO SAVED GAME",100,true,7);Center("CURRENT PROGRESS WILL BE REPLACED",124,false,7);
            Border(state.LoadYes?72:184,152,64,16,Red);Text("YES",88,156,state.LoadYes);Text("NO",200,156,!state.LoadYes);
        }
        // A page message sits just above the common key hints.
        if(state.Message.Length>0)Center(state.Message,196,true,7);
        Center("BRAKE / START SELECT  ATTACK / ESC BACK",208,false,7);return Commit();
    }
    /// <summary>
    /// Draws the idle rider sprite recoloured for the profile at x, y. On the first call it renders
    /// the sprite into a temporary render texture and reads it back with ReadPixels. It then
    /// restores the previously active render texture and keeps only the pixel array. The sprite is
    /// read as 96x80, each opaque pixel matching one of six source shades is swapped for the bike
    /// or outfit shade, and output is clipped at the right and bottom.
    /// </summary>
    void AppearancePreview(RashPlayerProfile player,int x,int y)
    {
        if(previewSource==null)
        {
            RashRiderAnimation.Library library=JsonUtility.FromJson<RashRiderAnimation.Library>(Resources.Load<TextAsset>("RoadRash3/Combat/combat_clips").text);
            Texture2D source=Resources.Load<Texture2D>("RoadRash3/Combat/"+library.idle);
            RenderTexture renderTexture=RenderTexture.GetTemporary(source.width,source.height,0,RenderTextureFormat.ARGB32);
            RenderTexture previous=RenderTexture.active;
            Graphics.Blit(source,renderTexture);RenderTexture.active=renderTexture;
            Texture2D readable=new Texture2D(source.width,source.height,TextureFormat.RGBA32,false);
            readable.ReadPixels(new Rect(0,0,source.width,source.height),0,0);readable.Apply();
            previewSource=readable.GetPixels32();RenderTexture.active=previous;RenderTexture.ReleaseTemporary(renderTexture);UnityEngine.Object.Destroy(readable);
        }
        RashRiderAppearance appearance=RashRiderAppearance.ForPlayer(player.bikeColor,player.riderColor);
        Color32[] sourceColors=new[]{new Color32(0,182,73,255),new Color32(0,109,73,255),new Color32(0,73,73,255),new Color32(146,219,219,255),new Color32(109,146,182,255),new Color32(73,109,146,255)};
        Color32[] replacements={appearance.BikeLight,appearance.BikeMid,appearance.BikeDark,appearance.OutfitLight,appearance.OutfitMid,appearance.OutfitDark};
        for(int py=0;py<80;py++)for(int px=0;px<96;px++)
        {
            Color32 value=previewSource[(79-py)*96+px];
            if(value.a==0)continue;
            for(int colorIndex=0;colorIndex<6;colorIndex++)if(value.Equals(sourceColors[colorIndex])){value=replacements[colorIndex];break;}
            if(x+px<Width&&y+py<Height)pixels[(Height-1-y-py)*Width+x+px]=value;
        }
    }
    /// <summary>
    /// Post-race dialogue. On game over the outcome is busted if the reason contains BUST and
    /// wrecked otherwise; places 1 to 3 are qualified and lower places a loss. It draws the chosen
    /// comment's portrait, name and lines, then place, time and the cash receipt. elapsed is in the
    /// key, so any change of the time redraws.
    /// </summary>
    public Texture2D Results(RashRaceState race,string country,float elapsed,int adviserGrudge=0,int level=1,RashGarage.Receipt receipt=null)
    {
        string outcome=race.State==RashRaceState.Phase.GameOver?(race.GameOverReason.Contains("BUST")?"busted":"wrecked"):(race.Place<=3?"qualified":"loss");
        string key="DIALOGUE"+outcome+country+elapsed+adviserGrudge+level+(receipt==null?-1:receipt.Cash);if(!Begin(key,ReadDialogue("background")))return output;
        RashPostRaceDialogue.Comment comment=RashPostRaceDialogue.Select(country,outcome,level,adviserGrudge);
        if(comment!=null){Texture2D portrait=Resources.Load<Texture2D>("RoadRash3/Dialogue/"+comment.portrait);CopyImage(portrait,0,32);Text(comment.name,144,40,true);for(int i=0;i<comment.lines.Length;i++)Text(comment.lines[i],136,64+i*16,true);}
        // Time is split into minutes and seconds with one decimal, so 125.3 seconds prints TIME
        // 02:05.3.
        Text("PLACE "+race.Place+" / 16",16,184,true);Text(string.Format("TIME {0:00}:{1:00.0}",Mathf.FloorToInt(elapsed/60f),elapsed%60f),160,184,true);
        // The receipt line shows the sign and the magnitude separately, so a delta of -250 reads
        // -$250.
        if(receipt!=null)Center(receipt.Label+" "+(receipt.Delta>=0?"+":"-")+"$"+Math.Abs(receipt.Delta)+"   CASH $"+receipt.Cash,196,true,7);Center("PRESS START TO CONTINUE",210,true);return Commit();
    }
    static Color32[] ReadDialogue(string name){return Resources.Load<Texture2D>("RoadRash3/Dialogue/"+name).GetPixels32();}
    /// <summary>
    /// Copies a whole texture with its top-left at x, y, flipping rows between texture order and
    /// screen order and clipping to the screen. Alpha is copied as is, with no blending.
    /// </summary>
    void CopyImage(Texture2D texture,int x,int y)
    {Color32[] source=texture.GetPixels32();for(int sy=0;sy<texture.height;sy++)for(int sx=0;sx<texture.width;sx++){int px=x+sx,py=y+sy;if(px>=0&&px<Width&&py>=0&&py<Height)pixels[(Height-1-py)*Width+px]=source[(texture.height-1-sy)*texture.width+sx];}}
    /// <summary>
    /// Pause overlay on a transparent frame: either the control list from the prompts or the pause
    /// box, with items 24 pixels apart from y 72.
    /// </summary>
    public Texture2D Pause(int selected,bool controls,string[] items)
    {
        if(!Begin("PAUSE"+selected+controls,null))return output;
        if(controls)
        {
            Fill(4,4,312,216,Black);Border(4,4,312,216,Blue);Center("CONTROLS",12);
            string[] controlLines=prompts.Controls;
            for(int i=0;i<controlLines.Length;i++)Text(controlLines[i],12,30+i*10,false,7);
            Center("BRAKE / START / ATTACK / ESC BACK",204,true,7);
        }
        else
        {
            Fill(40,28,240,172,Black);Border(40,28,240,172,Blue);Center("PAUSED",42);
            for(int i=0;i<items.Length;i++)
            {int y=72+i*24;if(i==selected)Border(64,y-5,192,18,Red);Center(items[i],y,i==selected);}
            Center("F2 HIDE / SHOW PAUSE",210,false);Center("UP / DOWN SELECT",178,false);
            Center("BRAKE CONFIRM  ATTACK RESUME",190,false,7);
        }
        return Commit();
    }

    /// <summary>
    /// Pad mapping step screen. The device name is upper-cased and cut to 34 characters, 238 pixels
    /// at a 7-pixel advance, which fits inside the panel. phase counts from 0, so phase 2 reads 3
    /// OF 6.
    /// </summary>
    public Texture2D ControllerSetup(int phase,string prompt,string device)
    {
        if(!Begin("PADSETUP"+phase+device,null))return output;
        Card("GENESIS / USB PAD SETUP");
        string name=device.ToUpperInvariant();if(name.Length>34)name=name.Substring(0,34);
        Center(name,88,false,7);
        Center((phase+1)+" OF 6",112,false);Center(prompt,136);
        Center("RELEASE BETWEEN EACH STEP",160,false);Center("ESC CANCEL   MAPPING IS SAVED",192,false);return Commit();
    }
    /// <summary>
    /// Fits the 320x224 menu into a width x height area, centred with whole-pixel offsets. At 1x or
    /// more the scale is rounded down to an integer, with 0.005 allowing for float error; below 1x
    /// it stays fractional. For 1920x1080, min(6, 4.82) gives scale 4 and a 1280x896 rect at 320,
    /// 92.
    /// </summary>
    public static Rect Destination(float width,float height)
    {
        float scale=Mathf.Min(width/Width,height/Height);
        float displayScale=scale>=1f?Mathf.Floor(scale+0.005f):scale;
        return new Rect(Mathf.Floor((width-Width*displayScale)/2f),Mathf.Floor((height-Height*displayScale)/2f),
            Width*displayScale,Height*displayScale);
    }
    /// <summary>
    /// Hit box for pause item index, matching the 64, 72+24i-5, 192x18 border and scaled the same
    /// way as OpeningHitRect.
    /// </summary>
    public static Rect PauseHitRect(int index,Rect destination)
    {
        return new Rect(destination.x+64f*destination.width/Width,destination.y+(67+index*24)*destination.height/Height,
            192f*destination.width/Width,18f*destination.height/Height);
    }
    /// <summary>
    /// Only the output texture is destroyed; the textures loaded from Resources are not.
    /// </summary>
    public void Dispose(){if(output)UnityEngine.Object.Destroy(output);}
}
