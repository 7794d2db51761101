/*
 * Drives a rider's SpriteRenderer from clip data loaded as JSON, plus weapon clips built in code
 * as a fallback. Setters such as SetStunned, SetDown, SetLean and SetCelebrating record state, and
 * Step chooses one frame per tick in a fixed priority order. That order is down, celebrating,
 * stunned, police hit reaction, the current clip, then lean or wheelie poses. Sprites are created
 * once per frame name, cached, and destroyed with the component. Initialize must run before the
 * other calls, because it sets `image` and the libraries.
 */
using System; using System.Collections.Generic; using UnityEngine;
public sealed class RashRiderAnimation:MonoBehaviour
{
    [Serializable]public class Frame{public string texture;public float duration;}
    [Serializable]public class Clip{public string name;public Frame[] frames;}
    [Serializable]public class Library{public string idle;public float pixelsPerUnit;public Clip[] clips;}
    public static readonly Vector3 Proportions=new Vector3(.92f,1.06f,1);
    readonly Dictionary<string,Sprite> sprites=new Dictionary<string,Sprite>();
    Library library,nativeWeapons,readyWeapons; SpriteRenderer image; bool preparing; RashWeapon playingWeapon=RashWeapon.None; bool swingSoundPlayed; float sizeScale=1; public event Action<RashWeapon,bool> SwingSound;
    Clip current; float elapsed; bool down,police;float lean,policeReaction,wheelie,rampFlight,stunRemaining;bool celebrating;float celebrationTime;
    public bool IsPolice=>police; public bool IsPlaying=>current!=null;public string AttackKind=>current==null?"idle":current.name; public string CurrentFrame{get;private set;}
    public void Initialize(float height=3.8f)
    {
        // A requested height of 7.6 gives sizeScale 0.5. This halves the pixels per unit in
        // LoadFrame, so the sprite draws twice as large.
        sizeScale=3.8f/height;
        transform.localScale=Proportions;
        image=GetComponent<SpriteRenderer>(); var text=Resources.Load<TextAsset>("RoadRash3/Combat/combat_clips"); if(!text)return; library=JsonUtility.FromJson<Library>(text.text);
        var weaponText=Resources.Load<TextAsset>("RoadRash3/Combat/weapon_clips"); if(weaponText)nativeWeapons=JsonUtility.FromJson<Library>(weaponText.text);
        readyWeapons=JsonUtility.FromJson<Library>(Resources.Load<TextAsset>("RoadRash3/Combat/prep_clips").text);
        ResetPose();
    }
    /// <summary>
    /// Results are cached under the requested name, not the substituted file. When the rider is
    /// police, club and pose frames map to police art. The pivot sits 4 pixels above the texture's
    /// bottom edge.
    /// </summary>
    Sprite LoadFrame(string name){if(sprites.TryGetValue(name,out var cached))return cached;string file=police&&name.StartsWith("weapon_club_")?name.EndsWith("_00")?"police_ready":name.EndsWith("_02")?"police_strike":"police_windup":name;if(police&&(name=="wheelie_00"||name=="wheelie_01"||name=="lean_static"||name=="airborne_tucked"))file=name=="lean_static"?"police_lean_hard":"police_ready";var texture=Resources.Load<Texture2D>("RoadRash3/Combat/"+file);if(!texture)return null;texture.filterMode=FilterMode.Point;var sprite=Sprite.Create(texture,new Rect(0,0,texture.width,texture.height),new Vector2(.5f,4f/texture.height),library.pixelsPerUnit*sizeScale);sprites[name]=sprite;return sprite;}
    void Show(string name){var sprite=LoadFrame(name);if(!sprite)return;image.sprite=sprite;CurrentFrame=name;}
    public void Play(string name,bool left)
    {
        preparing=false;playingWeapon=RashWeapon.None;
        if(library==null||library.clips==null)return;
        foreach(var clip in library.clips)if(clip.name==name&&clip.frames!=null&&clip.frames.Length>0){current=clip;elapsed=0;image.flipX=left;Show(clip.frames[0].texture);return;}
    }
    public void Step(float dt)
    {
        // Each early return blocks every lower-priority state, so a downed rider ignores stun,
        // celebration and clips.
        if(down){Show("fallen_static");return;}
        if(celebrating){Show(celebrationTime%.6f<.3f?"celebrate_high":"celebrate_low");return;}
        if(stunRemaining>0){ShowStun();return;}
        // The police hit reaction alternates its two frames every 1/18 s. For example, 0.5 s
        // remaining gives floor(9) = 9, which is odd, so police_idle shows.
        if(police&&policeReaction>0){image.flipX=false;Show((Mathf.FloorToInt(policeReaction*18)%2==0)?"police_hit":"police_idle");return;}
        if(current==null){ShowLean();return;}
        elapsed+=Mathf.Max(0,dt);
        // Ready clips loop. With frames of 0.2 and 0.3, an elapsed time of 0.6 wraps to 0.1 and
        // re-arms the chain swing sound for the next loop.
        if(preparing){float duration=0;foreach(var frame in current.frames)duration+=frame.duration;if(elapsed>=duration)swingSoundPlayed=false;elapsed%=Mathf.Max(.001f,duration);}
        // A chain clip raises SwingSound once per play (or once per ready loop) after 1/3 s has
        // passed.
        if(playingWeapon==RashWeapon.Chain&&!swingSoundPlayed&&elapsed>=1/3f){swingSoundPlayed=true;SwingSound?.Invoke(playingWeapon,preparing);}
        float total=0;
        // Shows the first frame whose cumulative end time is still ahead of elapsed. A finished
        // clip falls through to ResetPose.
        foreach(var frame in current.frames){total+=frame.duration;if(elapsed<total){Show(frame.texture);return;}}
        ResetPose();
    }
    /// <summary>
    /// Clears every transient state, including the clip. Then it shows the idle frame, which can be
    /// the police idle.
    /// </summary>
    public void ResetPose(){transform.localPosition=Vector3.zero;preparing=false;playingWeapon=RashWeapon.None;swingSoundPlayed=false;lean=0;rampFlight=0;down=false;policeReaction=0;stunRemaining=0;celebrating=false;current=null;elapsed=0;if(image)image.flipX=false;if(library!=null&&image)Show(library.idle);}
    public void SetPoliceReaction(float remaining){policeReaction=Mathf.Max(0,remaining);if(police&&policeReaction>0)current=null;}
    public void SetLean(float amount){lean=Mathf.Clamp(amount,-1,1);if(current==null&&!down)ShowLean();}
    /// <summary>
    /// Stun and ramp flight come before lean. A police rider gets three lean grades above 0.12.
    /// Other riders use a single lean frame above 0.45, and otherwise wheelie frames at 0.08 and
    /// 0.55.
    /// </summary>
    void ShowLean(){if(!image||library==null)return;if(stunRemaining>0){ShowStun();return;}if(rampFlight>0){image.flipX=false;Show("airborne_tucked");return;}if(police&&Mathf.Abs(lean)>.12f){image.flipX=lean<0;Show(Mathf.Abs(lean)>.75f?"police_lean_hard":Mathf.Abs(lean)>.4f?"police_lean_medium":"police_lean_mild");return;}if(Mathf.Abs(lean)>.45f){image.flipX=lean<0;Show("lean_static");return;}image.flipX=false;Show(wheelie>.08f?(wheelie>.55f?"wheelie_01":"wheelie_00"):library.idle);}
    public void SetRampFlight(float remaining){rampFlight=remaining;if(!down&&current==null)ShowLean();}
    public void SetWheelie(float amount){wheelie=amount;if(!down&&current==null)ShowLean();}
    public void ShowRecovery(string frame,bool flip=false,bool hold=false){if(image)image.flipX=flip;Show(frame);}
    public void SetCelebrating(bool active,float time){celebrating=active;celebrationTime=time;if(active){current=null;down=false;stunRemaining=0;image.flipX=false;Show(time%.6f<.3f?"celebrate_high":"celebrate_low");}}
    /// <summary>
    /// `ended` is true only when a running stun drops to zero. Only then does the lean pose replace
    /// the stun frames.
    /// </summary>
    public void SetStunned(float remaining){bool ended=stunRemaining>0&&remaining<=0;stunRemaining=Mathf.Max(0,remaining);if(down)return;if(stunRemaining>0){current=null;elapsed=0;image.flipX=false;ShowStun();}else if(ended)ShowLean();}
    /// <summary>
    /// Age counts from an assumed 3-second stun. The first 0.12 s shows stun_01, then frames 2, 3,
    /// 5 and 4 cycle every 7/60 s. For example, age 0.35 gives floor(1.97) = 1, which selects
    /// stun_03.
    /// </summary>
    void ShowStun(){float age=Mathf.Max(0,3-stunRemaining);string frame=age<.12f?"stun_01":"stun_0"+new int[]{2,3,5,4}[Mathf.FloorToInt((age-.12f)*60/7)%4];Show(frame);}
    public void PlayReady(RashWeapon weapon,bool left){if(readyWeapons!=null)foreach(var clip in readyWeapons.clips)if(clip.name=="prep_"+weapon){current=clip;elapsed=0;preparing=true;playingWeapon=weapon;swingSoundPlayed=false;image.flipX=left;Show(clip.frames[0].texture);return;}}
    public void PlayWeapon(RashWeapon weapon,bool left)
    {
        preparing=false;playingWeapon=weapon;swingSoundPlayed=false;
        // Loaded weapon clips are mirrored the other way for police riders.
        if(nativeWeapons!=null)foreach(var clip in nativeWeapons.clips)if(clip.name=="weapon_"+weapon){current=clip;elapsed=0;image.flipX=police?!left:left;Show(clip.frames[0].texture);return;}
        string[] frames=null;float[] durations=null;
        switch(weapon)
        {
            // The fallback clips all run the same five frames and differ only in timing. For
            // example, the crowbar totals 0.7334 s.
            case RashWeapon.Crowbar:frames=new[]{"frame_00","frame_01","frame_02","frame_01","frame_00"};durations=new[]{.1f,.26f,.12f,.2f,.0534f};break;
            case RashWeapon.Chain:frames=new[]{"frame_00","frame_01","frame_02","frame_01","frame_00"};durations=new[]{.08f,.22f,.26f,.12f,.0534f};break;
            case RashWeapon.CattleProd:frames=new[]{"frame_00","frame_01","frame_02","frame_01","frame_00"};durations=new[]{.1f,.22f,.28f,.08f,.0534f};break;
            default:frames=new[]{"frame_00","frame_01","frame_02","frame_01","frame_00"};durations=new[]{.08f,.22f,.18f,.2f,.0534f};break;
        }
        var clipFrames=new Frame[frames.Length];
        for(int i=0;i<clipFrames.Length;i++)clipFrames[i]=new Frame{texture=frames[i],duration=durations[i]};
        current=new Clip{name="weapon_"+weapon,frames=clipFrames};elapsed=0;image.flipX=left;Show(frames[0]);
    }
    public bool HasNativeWeaponClip(RashWeapon weapon)
    {
        if(nativeWeapons!=null)foreach(var clip in nativeWeapons.clips)if(clip.name=="weapon_"+weapon)return true;
        return false;
    }
    /// <summary>
    /// Choosing police_idle is what marks this rider as police. That flag changes the frame
    /// substitution in LoadFrame.
    /// </summary>
    public void OverrideIdle(string name){police=name=="police_idle";if(library!=null){library.idle=name;ResetPose();}}
    public void SetDown(bool value){if(value){preparing=false;down=true;current=null;Show("fallen_static");}else if(down){ResetPose();}}
    /// <summary>
    /// Only the sprites made by Sprite.Create are destroyed here. The loaded textures stay.
    /// </summary>
    void OnDisable(){ResetPose();} void OnDestroy(){foreach(var sprite in sprites.Values)if(sprite)Destroy(sprite);}
}
