/*
 * Holds the fixed combat tables, a controller reader and a country-data lookup for the game.
 * RashCombat turns weapon ids and strength into damage as a percentage of a 2560-point stamina
 * scale. RashControllerInput is polled once per frame. It picks the most recently used input
 * device, or runs a six-step button-mapping setup saved per device model, and turns pad input into
 * per-frame button and arrow-key edges that Held and Down merge with the keyboard.
 * RashCountryCatalog loads country records from a JSON resource the first time one is asked for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

public static class RashCombat
{
    public const float StealWindow = 0.12f, WeaponImpactTime=0.41666666f;
    /// <summary>
    /// Names and Loadouts have 14 entries each.
    /// </summary>
    public static readonly string[] Names={"NATASHA","BELLADONNA","IKIRA","SERGIO","SCAB BOY","BIFF","PEARL","SVEN","JORG","RHONDA","AXLE","ODIE","LUCKY LUC","SLIM"};
    public static readonly RashWeapon[] Loadouts={RashWeapon.None,RashWeapon.Club,RashWeapon.None,RashWeapon.Club,RashWeapon.Club,RashWeapon.None,
        RashWeapon.Chain,RashWeapon.Crowbar,RashWeapon.Chain,RashWeapon.None,RashWeapon.Chain,RashWeapon.Crowbar,
        RashWeapon.OilCan,
        RashWeapon.Club};
    /// <summary>
    /// Swing lengths in seconds: OilCan 0.75, Chain about 0.767, and every other weapon about
    /// 1.117.
    /// </summary>
    public static float WeaponSwingDuration(RashWeapon weapon)
    {
        switch(weapon)
        {
            case RashWeapon.OilCan: return 42f/56f;
            case RashWeapon.Chain: return 46f/60f;
            default: return 67f/60f;
        }
    }
    public static bool FemaleVoice(string name){return name=="NATASHA"||name=="BELLADONNA"||name=="PEARL"||name=="RHONDA";}
    public const int WeaponCount=6, NativeMaxStamina=2560, DefaultStrengthQ8=0x08<<8;
    public const float StaminaRecoveryPerSecond=2.34375f;
    /// <summary>
    /// Scales the base damage by strength and then by the multiplier in 8.8 fixed point, and
    /// returns the result as a percent of NativeMaxStamina. Example for id 1 at default strength
    /// 2048: -40*2048&gt;&gt;8 is -320, -320*208&gt;&gt;8 is -260, and 260*400/2560 gives 40.625.
    /// Id 3 gives 50, unknown ids give 31.25, and ids 4 and 6 give 0.
    /// </summary>
    public static float NativeWeaponDamage(int weaponId, int strengthQ8=DefaultStrengthQ8)
    {
        int baseDamage, multiplier;
        switch(weaponId)
        {
            case 1: baseDamage=0x28; multiplier=0xD0; break;
            case 2: baseDamage=0x30; multiplier=0xB0; break;
            case 3: baseDamage=0x28; multiplier=0x100; break;
            case 4: baseDamage=0x28; multiplier=0x00; break;
            case 5: baseDamage=0x30; multiplier=0x100; break;
            case 6: baseDamage=0x00; multiplier=0x00; break;
            case 7: baseDamage=0x30; multiplier=0x80; break;
            default: baseDamage=0x19; multiplier=0x100; break;
        }
        // The value is negated before each arithmetic shift, and shifts round toward negative
        // infinity, so any fractional part rounds the damage up rather than down.
        int q8 = (-baseDamage*strengthQ8>>8)*multiplier>>8;
        return -q8*4*100f/NativeMaxStamina;
    }
    public static string WeaponName(RashWeapon weapon){switch(weapon){case RashWeapon.Club:return "BILLY CLUB";case RashWeapon.Chain:return "CHAIN";case RashWeapon.Crowbar:return "CROWBAR";case RashWeapon.CattleProd:return "CATTLE PROD";case RashWeapon.OilCan:return "OIL CAN";default:return "NO WEAPON";}}
    /// <summary>
    /// Backhands always deal club damage and kicks a flat 44, whatever weapon is held.
    /// </summary>
    public static float StrikeDamage(RashStrike strike, RashWeapon weapon){return strike==RashStrike.Backhand?Damage(RashWeapon.Club):strike==RashStrike.Kick?44:Damage(weapon);}
    public static float Damage(RashWeapon weapon){return weapon==RashWeapon.Club?NativeWeaponDamage(1):weapon==RashWeapon.Chain?NativeWeaponDamage(2):weapon==RashWeapon.Crowbar?NativeWeaponDamage(3):weapon==RashWeapon.CattleProd?NativeWeaponDamage(7):weapon==RashWeapon.OilCan?0:NativeWeaponDamage(0);}
}
public sealed class RashControllerInput
{
    [Serializable] public class Profile{public string brake,gas,attack,start,movement;public Vector2 right=Vector2.right,up=Vector2.up;}
    static readonly KeyCode[] KeyboardActions={KeyCode.A,KeyCode.S,KeyCode.D,KeyCode.LeftArrow,KeyCode.RightArrow,KeyCode.UpArrow,KeyCode.DownArrow,KeyCode.Return,KeyCode.KeypadEnter,KeyCode.Escape,KeyCode.P,KeyCode.R,KeyCode.F1,KeyCode.F2,KeyCode.F4,KeyCode.F5};
    public bool KeyboardActive{get;private set;}=true;
    /// <summary>
    /// Pad menu presses count only after a pad has taken over from the keyboard.
    /// </summary>
    public bool SelectPressed=>KeyboardDown(KeyCode.A)||KeyboardDown(KeyCode.Return)||KeyboardDown(KeyCode.KeypadEnter)||!KeyboardActive&&menuSelect;
    public bool BackPressed=>KeyboardDown(KeyCode.D)||KeyboardDown(KeyCode.Escape)||!KeyboardActive&&menuBack;
    public RashInputFamily PromptFamily{get{
        if(KeyboardActive||active==null) return RashInputFamily.Keyboard;
        // Gamepads whose layout or manufacturer matches neither check get the first gamepad prompt
        // family. Non-gamepad devices such as joysticks and HID devices get the Genesis prompts.
        return active is Gamepad?active.layout.IndexOf("Dual",StringComparison.OrdinalIgnoreCase)<0&&(active.description.manufacturer??"").IndexOf("Sony",StringComparison.OrdinalIgnoreCase)<0?RashInputFamily.Xbox:RashInputFamily.PlayStation:RashInputFamily.Genesis;}}
    public RashInputPrompts Prompts=>new RashInputPrompts(PromptFamily);
    public Gamepad ActiveGamepad=>active is Gamepad g&&g.added?g:Gamepad.current;
    static KeyControl KeyboardKey(KeyCode key)
    {
        var k=Keyboard.current;if(k==null)return null;
        switch(key){case KeyCode.A:return k.aKey;case KeyCode.S:return k.sKey;case KeyCode.D:return k.dKey;case KeyCode.P:return k.pKey;case KeyCode.R:return k.rKey;case KeyCode.LeftArrow:return k.leftArrowKey;case KeyCode.RightArrow:return k.rightArrowKey;case KeyCode.UpArrow:return k.upArrowKey;case KeyCode.DownArrow:return k.downArrowKey;case KeyCode.Return:return k.enterKey;case KeyCode.KeypadEnter:return k.numpadEnterKey;case KeyCode.Escape:return k.escapeKey;case KeyCode.F1:return k.f1Key;case KeyCode.F2:return k.f2Key;case KeyCode.F4:return k.f4Key;case KeyCode.F5:return k.f5Key;default:return null;}
    }
    /// <summary>
    /// Checks the legacy Input API and the Input System keyboard, so either source can report the
    /// key.
    /// </summary>
    static bool KeyboardHeld(KeyCode key)=>Input.GetKey(key)||(KeyboardKey(key)?.isPressed??false);
    /// <summary>
    /// While RashDisplay.SuppressMenuEnter is set, both Enter keys never count as pressed.
    /// </summary>
    static bool KeyboardDown(KeyCode key)=>(key==KeyCode.Return||key==KeyCode.KeypadEnter)&&RashDisplay.SuppressMenuEnter?false:Input.GetKeyDown(key)||(KeyboardKey(key)?.wasPressedThisFrame??false);
    public bool SetupActive{get;private set;}
    public bool Disconnected{get;private set;}
    public int SetupPhase=>phase;
    public string DeviceName=>setupDevice?.displayName??active?.displayName??"USB CONTROLLER";
    /// <summary>
    /// Profiles are cached per deviceId. A device with no saved mapping is cached as null, so
    /// PlayerPrefs is read only once for it.
    /// </summary>
    readonly Dictionary<int,Profile> profiles=new Dictionary<int,Profile>();InputDevice active,setupDevice;Profile setup=new Profile();int phase;bool released,consume,previousConnected;
    /// <summary>
    /// Index 4 holds the directional steps, matching the movement branch of PollSetup.
    /// </summary>
    public string SetupPrompt=>new[]{"PRESS A FOR BRAKE","PRESS B FOR ACCELERATE","PRESS C FOR ATTACK","PRESS START","HOLD RIGHT","HOLD UP"}[Mathf.Clamp(phase,0,5)];
    readonly float[] repeatAt=new float[4];readonly HashSet<KeyCode> edges=new HashSet<KeyCode>();Vector2 padMovement,previousDirections;bool gas,brake,attack,menuSelect,menuBack;
    public Vector2 Movement=>KeyboardActive?new Vector2((KeyboardHeld(KeyCode.RightArrow)?1:0)-(KeyboardHeld(KeyCode.LeftArrow)?1:0),(KeyboardHeld(KeyCode.UpArrow)?1:0)-(KeyboardHeld(KeyCode.DownArrow)?1:0)):padMovement;
    static bool Candidate(InputDevice d)=>d.added&&d.enabled&&!(d is Keyboard)&&!(d is Mouse)&&!(d is Pen)&&!(d is Touchscreen)&&((d is Gamepad)||(d is Joystick)||(d.description.interfaceName=="HID"&&FindMovement(d)!=null));
    /// <summary>
    /// Gamepads prefer the dpad once it is pushed past 0.1 squared magnitude. Other devices use the
    /// non-noisy 2D control pushed furthest right now, or null if they have none.
    /// </summary>
    static Vector2Control FindMovement(InputDevice d){if(d is Gamepad g)return g.dpad.ReadValue().sqrMagnitude>.1f?g.dpad:g.leftStick;Vector2Control best=null;float score=-1;foreach(var c in d.allControls)if(c is Vector2Control v&&!c.noisy){float m=v.ReadValue().sqrMagnitude;if(m>score){score=m;best=v;}}return best;}
    /// <summary>
    /// Ignores dpad parts so a direction press is never taken as a mapped button.
    /// </summary>
    static ButtonControl Pressed(InputDevice d){foreach(var c in d.allControls)if(c is ButtonControl b&&!b.synthetic&&!b.noisy&&!(b.parent is DpadControl)&&b.wasPressedThisFrame)return b;return null;}
    static bool Neutral(InputDevice d){foreach(var c in d.allControls)if(c is ButtonControl b&&!b.synthetic&&!b.noisy&&b.isPressed)return false;var m=FindMovement(d);return m==null||m.ReadValue().sqrMagnitude<.1f;}
    static string Relative(InputControl c)=>c.path.Substring(c.device.path.Length+1);
    /// <summary>
    /// Hashes interface, manufacturer, product and capabilities. Identical controller models
    /// therefore share one saved mapping across sessions, whatever their deviceId.
    /// </summary>
    static string ProfileKey(InputDevice d){var s=d.description.interfaceName+"|"+d.description.manufacturer+"|"+d.description.product+"|"+d.description.capabilities;using(var m=SHA256.Create())return "RASH_PAD_"+BitConverter.ToString(m.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-",string.Empty);}
    Profile Saved(InputDevice d){
        if(profiles.TryGetValue(d.deviceId,out var p))return p;
        string v=PlayerPrefs.GetString(ProfileKey(d),"");p=string.IsNullOrEmpty(v)?null:JsonUtility.FromJson<Profile>(v);profiles[d.deviceId]=p;return p;}
    static ButtonControl Button(InputDevice d,string path)=>string.IsNullOrEmpty(path)?null:d.TryGetChildControl<ButtonControl>(path);
    /// <summary>
    /// Called with no device, the first candidate that presses a button is adopted during
    /// PollSetup.
    /// </summary>
    public void BeginSetup(InputDevice device=null){SetupActive=true;phase=0;setup=new Profile();setupDevice=device;released=false;padMovement=Vector2.zero;gas=brake=attack=false;edges.Clear();}
    public void CancelSetup(){SetupActive=false;consume=true;}
    void PollSetup(){
        if(KeyboardDown(KeyCode.Escape)){CancelSetup();return;}
        // If the device is unplugged mid-setup, setup restarts from the first step and waits for
        // any device.
        if(setupDevice!=null&&!setupDevice.added){setupDevice=null;phase=0;setup=new Profile();released=false;}
        // The button that picks the device is also stored as brake, so setup continues at phase 1.
        if(setupDevice==null)foreach(var d in InputSystem.devices)if(Candidate(d)&&Pressed(d)!=null){setupDevice=d;setup.brake=Relative(Pressed(d));phase=1;released=false;return;}
        if(setupDevice==null)return;
        // Every step waits for all buttons and the stick to return to neutral. This stops one held
        // press from filling two slots.
        if(!released){if(Neutral(setupDevice))released=true;return;}
        // Presses of a button already given to an action are ignored, so each action ends up on a
        // distinct button.
        if(phase<4){var b=Pressed(setupDevice);if(b==null)return;string r=Relative(b);if(r==setup.brake||r==setup.gas||r==setup.attack||r==setup.start)return;if(phase==0)setup.brake=r;else if(phase==1)setup.gas=r;else if(phase==2)setup.attack=r;else setup.start=r;}
        else{var m=FindMovement(setupDevice);if(m==null)return;Vector2 v=m.ReadValue();if(v.sqrMagnitude<.5f)return;if(phase==4){setup.movement=Relative(m);setup.right=v.normalized;}else if(Relative(m)!=setup.movement||Mathf.Abs(Vector2.Dot(v.normalized,setup.right))>.3f)return;else setup.up=v.normalized;}
        // Once phase reaches 6 the mapping is saved and made active. Setting consume makes Poll
        // ignore the device until it is released, so the last setup input does not leak into play.
        phase++;released=false;if(phase<6)return;PlayerPrefs.SetString(ProfileKey(setupDevice),JsonUtility.ToJson(setup));PlayerPrefs.Save();profiles[setupDevice.deviceId]=setup;active=setupDevice;SetupActive=false;consume=true;previousDirections=Vector2.zero;}
    public void Poll(bool offerGenericSetup=false, bool menuMode=false){
        // Edges and pad states are rebuilt every poll, so Down reports a press for one frame only.
        edges.Clear();gas=brake=attack=menuSelect=menuBack=false;padMovement=Vector2.zero;Disconnected=false;
        if(SetupActive){PollSetup();return;}
        bool keyboardUsed=KeyboardActions.Any(k=>KeyboardDown(k)||KeyboardHeld(k));
        if(keyboardUsed)KeyboardActive=true;
        // Disconnected is raised only if a pad was connected on the previous poll and the keyboard
        // is not in use.
        if(active!=null&&(!active.added||!active.enabled)){Disconnected=previousConnected&&!KeyboardActive;active=null;previousDirections=Vector2.zero;}
        foreach(var d in InputSystem.devices)
            if(Candidate(d)){
                var stick=FindMovement(d);
                bool interaction=Pressed(d)!=null||(stick!=null&&stick.ReadValue().sqrMagnitude>.15f);
                // The first candidate is adopted when nothing is active. After that, any candidate
                // showing input this frame takes over, and when several do, the last one listed
                // wins.
                if(active==null||interaction)active=d;
                // Generic setup is offered only to non-gamepad devices with no saved mapping, and
                // only when the keyboard is idle.
                if(offerGenericSetup&&!keyboardUsed&&!(d is Gamepad)&&Saved(d)==null&&Pressed(d)!=null){BeginSetup(d);return;}
            }
        previousConnected=active!=null;
        if(active==null)return;
        if(consume){if(Neutral(active))consume=false;return;}
        var map=Saved(active);ButtonControl gasButton,brakeButton,attackButton,startButton;
        // A saved mapping projects the raw stick onto the recorded axes. Example: right (1,0) and
        // up (0,-1) turn raw (0,-1) into (0,1). The default Profile axes leave input unchanged.
        if(map!=null){gasButton=Button(active,map.gas);brakeButton=Button(active,map.brake);attackButton=Button(active,map.attack);startButton=Button(active,map.start);Vector2 raw=active.TryGetChildControl<Vector2Control>(map.movement)?.ReadValue()??Vector2.zero;padMovement=new Vector2(Vector2.Dot(raw,map.right),Vector2.Dot(raw,map.up));}
        else if(active is Gamepad gp){gasButton=gp.rightTrigger;brakeButton=gp.leftTrigger;attackButton=gp.buttonEast;startButton=gp.startButton;padMovement=gp.dpad.ReadValue().sqrMagnitude>.1f?gp.dpad.ReadValue():gp.leftStick.ReadValue();}else return;
        // Movement below 0.2 is treated as centred.
        padMovement=Vector2.ClampMagnitude(padMovement,1);if(padMovement.magnitude<.2f)padMovement=Vector2.zero;
        // On non-gamepad devices, the mapped brake button selects in menus and the mapped attack
        // button goes back.
        ButtonControl south=active is Gamepad g2?g2.buttonSouth:brakeButton,east=active is Gamepad g3?g3.buttonEast:attackButton;menuSelect=(south!=null&&south.wasPressedThisFrame)||(startButton!=null&&startButton.wasPressedThisFrame);menuBack=east!=null&&east.wasPressedThisFrame;
        // A pad movement counts as a fresh push only when it is past 0.5 and has moved at least
        // 0.5 since the last poll.
        bool gamePush=!menuMode&&((gasButton!=null&&gasButton.wasPressedThisFrame)||(brakeButton!=null&&brakeButton.wasPressedThisFrame)||(attackButton!=null&&attackButton.wasPressedThisFrame)||(startButton!=null&&startButton.wasPressedThisFrame)||(padMovement.sqrMagnitude>.25f&&(padMovement-previousDirections).sqrMagnitude>.25f));
        bool menuPush=menuMode&&(menuSelect||menuBack);
        // Any keyboard action in the same frame keeps the keyboard active.
        if(!keyboardUsed&&(gamePush||menuPush))KeyboardActive=false;
        gas=gasButton!=null&&gasButton.isPressed;brake=brakeButton!=null&&brakeButton.isPressed;attack=attackButton!=null&&attackButton.isPressed;
        // Pad buttons are reported as keyboard keys: gas as S, brake as A, attack as D and start
        // as Return.
        if(!menuMode&&gasButton!=null&&gasButton.wasPressedThisFrame)edges.Add(KeyCode.S);
        if(menuMode?menuSelect:brakeButton!=null&&brakeButton.wasPressedThisFrame)edges.Add(KeyCode.A);
        if(menuMode?menuBack:attackButton!=null&&attackButton.wasPressedThisFrame)edges.Add(KeyCode.D);
        if(startButton!=null&&startButton.wasPressedThisFrame)edges.Add(KeyCode.Return);
        float[] ax={-padMovement.x,padMovement.x,padMovement.y,-padMovement.y},prev={-previousDirections.x,previousDirections.x,previousDirections.y,-previousDirections.y};KeyCode[] dirs={KeyCode.LeftArrow,KeyCode.RightArrow,KeyCode.UpArrow,KeyCode.DownArrow};
        // A direction fires an arrow edge when it crosses 0.55. While held, it repeats first after
        // 0.35 seconds and then every 0.12 seconds. Example: if Right is held from time 1.0, edges
        // fire at 1.0, 1.35, 1.47 and so on.
        for(int i=0;i<4;i++)if(ax[i]>.55f&&(prev[i]<=.55f||Time.unscaledTime>=repeatAt[i])){bool first=prev[i]<=.55f;edges.Add(dirs[i]);repeatAt[i]=Time.unscaledTime+(first?.35f:.12f);}
        previousDirections=padMovement;
    }
    /// <summary>
    /// Pad states merge in only for S, A and D.
    /// </summary>
    public bool Held(KeyCode key)=>KeyboardHeld(key)||(!KeyboardActive&&((key==KeyCode.S&&gas)||(key==KeyCode.A&&brake)||(key==KeyCode.D&&attack)));
    public bool Down(KeyCode key)=>KeyboardDown(key)||(!KeyboardActive&&edges.Contains(key));
}
public static class RashCountryCatalog {
    [Serializable] public class Country{public int index,musicSequence,nativeSamplesVerified;public string key,name;public bool leftTraffic;public int[] nativeFinishes,turnScales;public float[] miles;}
    [Serializable] class Catalog{public Country[] countries;}
    /// <summary>
    /// The catalog is parsed on the first call and kept for later calls. A missing resource throws,
    /// and an index outside the array throws ArgumentOutOfRangeException.
    /// </summary>
    static Country[] countries;public static Country Get(int index){if(countries==null){var t=Resources.Load<TextAsset>("RoadRash3/Countries/catalog");if(!t)throw new InvalidOperationException("Native country catalog missing");countries=JsonUtility.FromJson<Catalog>(t.text).countries;}if(index<0||index>=countries.Length)throw new ArgumentOutOfRangeException(nameof(index));return countries[index];}
}
