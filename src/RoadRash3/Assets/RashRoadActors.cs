/*
 * Keeps the roadside actors (pedestrians, small and large animals, flag girls), moves them once
 * per tick and resolves their contact with the player, with vehicles and with punches. Each actor
 * is placed by track distance and lane. Step saves the previous position before moving an actor,
 * so Touches can sweep between the previous and current positions. Reset puts actors back at their
 * spawn point and rolls again for optional bulls. RashRoadActorVisual draws one Actor with a
 * SpriteRenderer: it builds sprites in Initialize, then on each camera pre-cull it picks the idle
 * or hit sprite and turns to face the camera.
 */
using System;using System.Collections.Generic;using UnityEngine;
public sealed class RashRoadActors{public const float JumpDuration=.9f;public const float RampDuration=1.6f;public const float RampHeight=4.8f;public readonly List<Actor> Actors=new List<Actor>();private readonly System.Random encounterRandom=new System.Random();public enum Kind{Pedestrian,SmallAnimal,LargeAnimal,FlagGirl}
public static readonly int[] BrazilPedestrianVariants={0};
/// <summary>
/// Large animals get radius 0.7 and everything else 0.45. Previous and start values equal the spawn
/// point, so the first sweep has zero length. Variant cycles through BrazilPedestrianVariants by
/// the current list count.
/// </summary>
public Actor Add(Kind kind,float distance,float lane,bool crosses=false){var a=new Actor{Type=kind,Distance=distance,PreviousDistance=distance,StartDistance=distance,Lane=lane,PreviousLane=lane,StartLane=lane,Radius=kind==Kind.LargeAnimal?.7f:.45f,Crosses=crosses,Variant=kind==Kind.Pedestrian?BrazilPedestrianVariants[Actors.Count%BrazilPedestrianVariants.Length]:0}
;Actors.Add(a);return a;}
/// <summary>
/// Optional bulls are enabled with a 35% chance on each Reset. Every other actor is re-enabled.
/// </summary>
public void Reset(){foreach(var a in Actors){a.Distance=a.PreviousDistance=a.StartDistance;a.Lane=a.PreviousLane=a.StartLane;a.Enabled=!a.OptionalBull||encounterRandom.NextDouble()<.35;a.VehicleHitCooldown=0;a.Down=a.SlideSpeed=0;a.StartedCrossing=false;a.WalkAge=a.WalkProgress=0;a.NativeFlip=a.StartFlip;}}
/// <summary>
/// A downed actor slides with its speed easing toward 0 at 15 per second squared, moving by the
/// average speed over the time it actually slid. For example, SlideSpeed 7.5 and dt 0.1 give target
/// 6 and a move of 6.75 × 0.1 = 0.675. The continue skips walking and crossing while the actor is
/// down.
/// </summary>
public void Step(float dt,float playerDistance){foreach(var a in Actors){if(!a.Enabled)continue;a.VehicleHitCooldown=Mathf.Max(0,a.VehicleHitCooldown-dt);a.PreviousLane=a.Lane;a.PreviousDistance=a.Distance;if(a.Down>0){float target=Mathf.MoveTowards(a.SlideSpeed,0,dt*15);float sliding=Mathf.Min(dt,Mathf.Abs(a.SlideSpeed)/15),average=(a.SlideSpeed+target)*.5f;a.Distance+=average*sliding;a.SlideSpeed=target;a.Down=Mathf.Max(0,a.Down-dt);continue;}
// Walking happens only within 100 of the player, at 0.65 per second. The step is clamped so
// WalkProgress never passes WalkSpan. WalkDirection.x drives the lane and .y the distance, and the
// sprite flips when the sideways part exceeds 0.1.
if(a.WalkSpan>0&&Mathf.Abs(a.Distance-playerDistance)<100&&a.WalkProgress<a.WalkSpan){var step=Mathf.Min(a.WalkSpan-a.WalkProgress,Mathf.Max(0,dt)*.65f);a.WalkProgress+=step;a.WalkAge+=dt;a.Lane+=a.WalkDirection.x*step;a.Distance+=a.WalkDirection.y*step;if(Mathf.Abs(a.WalkDirection.x)>.1f)a.NativeFlip=a.WalkDirection.x<0;}
if(a.Type==Kind.Pedestrian){
// Crossing starts once the pedestrian is less than 100 ahead and no more than 20 behind the
// player. The flag stays set until Reset.
if(a.Crosses&&a.Distance-playerDistance<100&&a.Distance>playerDistance-20)a.StartedCrossing=true;
// The pedestrian heads for the mirrored lane: StartLane 3 walks toward -3.
if(a.StartedCrossing)a.Lane=Mathf.MoveTowards(a.Lane,-a.StartLane,dt*(a.Type==Kind.Pedestrian?2.4f:3.6f));}}}
public bool Hit(Actor actor,float fromDistance,float fromLane,float distance,float lane)
{if(!Touches(actor,fromDistance,fromLane,distance,lane))return false;if(actor.Immovable)return true;KnockDown(actor);if(actor.Type==Kind.SmallAnimal||actor.Type==Kind.LargeAnimal)actor.SlideSpeed=distance<fromDistance?-7.5f:7.5f;return true;}
public bool VehicleHit(Actor actor,float oldDistance,float oldLane,float distance,float lane,float radius){
// A downed pedestrian is not hit again while the vehicle moves less than 0.001 in total.
if(!actor.Enabled||actor.Immovable||actor.Type!=Kind.Pedestrian||actor.VehicleHitCooldown>0||actor.Down>0&&Mathf.Abs(distance-oldDistance)+Mathf.Abs(lane-oldLane)<.001f)return false;
// Widening the radius by the vehicle's radius makes Touches test the combined size. The original
// radius is restored before any knockdown.
float old=actor.Radius;actor.Radius+=radius;bool hit=Touches(actor,oldDistance,oldLane,distance,lane);
// The 1 second cooldown stops the same vehicle from knocking the pedestrian again on the following
// frames.
actor.Radius=old;if(!hit)return false;KnockDown(actor);actor.VehicleHitCooldown=1;actor.SlideSpeed=distance<oldDistance?-6:6;return true;}
public bool Punch(Actor actor){if(!actor.Enabled||actor.Type!=Kind.Pedestrian||actor.Down>0)return false;KnockDown(actor);return true;}
/// <summary>
/// Down counts down from 5 seconds, and the visual times its fall from 5 - Down.
/// </summary>
static void KnockDown(Actor actor){actor.Down=5;actor.SlideSpeed=0;}
public bool Touches(Actor actor,float fromDistance,float fromLane,float distance,float lane)
{if(!actor.Enabled)return false;float verticalPadding=actor.Radius+PlayerRadius;if(Mathf.Max(actor.PreviousDistance,actor.Distance)<Mathf.Min(fromDistance,distance)-verticalPadding||Mathf.Min(actor.PreviousDistance,actor.Distance)>Mathf.Max(fromDistance,distance)+verticalPadding)return false;
// The actor's own movement is subtracted from the mover's start, so a moving actor is tested as a
// still circle at its current spot. Intersects adds another 0.45 to the radius.
var stationary=new RashRoadObstacle{Distance=actor.Distance,Lane=0,Radius=actor.Radius};return stationary.Intersects(fromDistance-actor.PreviousDistance+actor.Distance,fromLane-actor.PreviousLane,distance,lane-actor.Lane);
}
const float PlayerRadius=.45f;
/// <summary>
/// The height follows a half-sine arc over the jump. For example, remaining 0.45 of 0.9 gives
/// progress 0.5, sin(π/2) = 1, so the height is 2.2. Ramps peak at 4.8 over 1.6 seconds.
/// </summary>
public static float JumpHeight(float remaining,bool ramp=false){return remaining<=0?0:Mathf.Sin(Mathf.PI*Mathf.Clamp01(1-remaining/(ramp?RampDuration:JumpDuration)))*(ramp?RampHeight:2.2f);}
public sealed class Actor{public Kind Type;public float Distance,PreviousDistance,StartDistance,Lane,PreviousLane,StartLane,Down,Radius,SlideSpeed;public bool Enabled=true,Crosses,StartedCrossing,Immovable,OptionalBull;public float VehicleHitCooldown;public int Variant,NativeRoadType=-1,NativeModel=-1;public Vector2 WalkDirection;public float WalkSpan,WalkProgress,WalkAge;public string NativeIdle,NativeHit;public float NativeHeight,WorldHeight;public int NativeSound;public int[] NativeSounds;public bool NativeFlip,StartFlip;}
}
public sealed class RashRoadActorVisual:MonoBehaviour{RashRoadActors.Actor actor;SpriteRenderer image;Sprite idle,hit;[Serializable]class FrameInfo{public string name;public float height;}
[Serializable]class Library{public FrameInfo[] frames;}
public bool IsDown=>actor!=null&&actor.Down>0;
/// <summary>
/// Flag girls return before any sprite is built, so Prepare falls back to the tilt animation for
/// them.
/// </summary>
public void Initialize(RashRoadActors.Actor value){actor=value;image=GetComponent<SpriteRenderer>();if(actor.Type==RashRoadActors.Kind.FlagGirl)return;
string name=actor.Type==RashRoadActors.Kind.Pedestrian?"pedestrian_"+actor.Variant:actor.Type==RashRoadActors.Kind.SmallAnimal?"animal_small":"animal_large";
// NativeIdle and NativeHit, when set, replace the default Population texture paths.
var idleTexture=Resources.Load<Texture2D>("RoadRash3/"+(actor.NativeIdle??"Population/"+name+"_idle"));
var hitTexture=Resources.Load<Texture2D>("RoadRash3/"+(actor.NativeHit??"Population/"+name+"_hit"));
image.flipX=actor.NativeFlip;
// If either texture is missing no sprites are created, and Prepare tilts the object instead.
if(!idleTexture||!hitTexture)return;
float visualH=actor.Type==RashRoadActors.Kind.Pedestrian?2.97f:actor.Type==RashRoadActors.Kind.SmallAnimal?1.4f:2.8f;if(actor.WorldHeight>0)visualH=actor.WorldHeight;
var library=Resources.Load<TextAsset>("RoadRash3/Population/population_clips");float native=36f;if(library){var parsed=JsonUtility.FromJson<Library>(library.text);foreach(var frame in parsed.frames)if(frame.name==name+"_idle")native=frame.height;}
if(actor.NativeHeight>0)native=actor.NativeHeight;
// Pixels per unit is the native pixel height divided by the world height, so the sprite stands
// visualH tall. The default 36 / 2.97 gives about 12.1. The pivot sits near the bottom edge.
float height=native/visualH;idle=Sprite.Create(idleTexture,new Rect(0,0,idleTexture.width,idleTexture.height),new Vector2(.5f,.05f),height);hit=Sprite.Create(hitTexture,new Rect(0,0,hitTexture.width,hitTexture.height),new Vector2(.5f,.05f),height);image.sprite=idle;image.flipX=actor.NativeFlip;}
void OnEnable(){Camera.onPreCull+=Prepare;}void OnDisable(){Camera.onPreCull-=Prepare;}
void Prepare(Camera camera){if(actor==null)return;
if(idle&&hit){image.flipX=actor.NativeFlip;image.sprite=IsDown?hit:idle;transform.rotation=Quaternion.Euler(0,camera.transform.eulerAngles.y,0);return;}
float t=IsDown?Mathf.Clamp01((5-actor.Down)/.18f):0;transform.rotation=Quaternion.Euler(0,camera.transform.eulerAngles.y,-85*t);}
void OnDestroy(){if(idle)Destroy(idle);if(hit)Destroy(hit);}
}
