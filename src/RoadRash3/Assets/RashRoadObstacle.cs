/*
 * Models static road obstacles and how touching one affects the rider. RashRoadObstacle sorts
 * native types into solid, slippery or ramp, and tests a swept move against a circle.
 * RashHazardMotion keeps grace timers and turns a slip into sideways drift per step. Small
 * MonoBehaviours topple broken signs on camera pre-cull and draw a full-screen black fade.
 */
using UnityEngine;
public sealed class RashRoadObstacle{public enum EffectKind{Solid,Slippery,Ramp}
public EffectKind Effect;public float Distance,Lane,Radius;public string Name;public bool Breakable,Broken;public float FallTime;public RashRampVisual RampVisual;
public int NativeType=-1,NativeModel=-1;
/// <summary>
/// Types 0–3 and 11–13 are slippery, and 4–8 and 10 are ramps. Every other value, including 9 and
/// negatives, is solid.
/// </summary>
public static EffectKind NativeEffect(int type){return type is >=0 and <=3 or >=11 and <=13?EffectKind.Slippery:type is >=4 and <=8 or 10?EffectKind.Ramp:EffectKind.Solid;}
public bool Pylon=>NativeModel is 117 or 118;
public float SlipDuration=>NativeType is>=11 and<=13?.25f:.5f;
/// <summary>
/// The obstacle centre is projected onto the move segment in the (lane, distance) plane, with the
/// projection clamped to the segment. A near-zero move tests its start point instead. The 0.45 is
/// the rider's radius, and broken obstacles never intersect.
/// </summary>
public bool Intersects(float fromDistance,float fromLane,float toDistance,float toLane){if(Broken)return false;var a=new Vector2(fromLane,fromDistance);var b=new Vector2(toLane,toDistance);var p=new Vector2(Lane,Distance);var ab=b-a;float t=ab.sqrMagnitude>.0001f?Mathf.Clamp01(Vector2.Dot(p-a,ab)/ab.sqrMagnitude):0;return (a+ab*t-p).sqrMagnitude<=(Radius+.45f)*(Radius+.45f);}
public void Break(){if(!Breakable)return;Broken=true;FallTime=0;}
}
public sealed class RashHazardMotion{
    public float Remaining{get;private set;}
    public float Grace{get;private set;}
    float side,age,rampGrace;
    public float Grip=>Remaining>0?.35f:1;
    public void Reset(){Grace=age=rampGrace=Remaining=0;side=1;}
    /// <summary>
    /// Ramps have their own 1 s grace. Other hazards share Grace: a slip lasts SlipDuration + 0.5
    /// (1 or 0.75), a solid hit lasts 1. The slide side is set by which side of the obstacle's lane
    /// the rider was on.
    /// </summary>
    public bool Touch(RashRoadObstacle obstacle,float lane){if(obstacle.Effect==RashRoadObstacle.EffectKind.Ramp){if(rampGrace>0)return false;rampGrace=1;return true;}if(Grace>0)return false;Grace=obstacle.Effect==RashRoadObstacle.EffectKind.Slippery?obstacle.SlipDuration+.5f:1;if(obstacle.Effect==RashRoadObstacle.EffectKind.Slippery){Remaining=obstacle.SlipDuration;age=0;side=lane<obstacle.Lane?-1:1;}return true;}
    /// <summary>
    /// The return value is the exact integral of 0.6 + 0.4·sin(7·age) over the slid time, scaled by
    /// 2 and by speed up to 20. It is zero once Remaining runs out.
    /// </summary>
    public float Step(float dt,float speed){Grace=Mathf.Max(0,Grace-dt);rampGrace=Mathf.Max(0,rampGrace-dt);float sliding=Mathf.Min(dt,Remaining),before=age;age+=sliding;Remaining=Mathf.Max(0,Remaining-dt);return side*Mathf.Clamp01(speed/20f)*2*((age-before)*.6f+(Mathf.Cos(before*7)-Mathf.Cos(age*7))*.4f/7f);}
}
public sealed class RashRoadSignVisual:MonoBehaviour{RashRoadObstacle state;Vector3 ground;Vector3 standing;Quaternion initial;bool billboard;
public void Initialize(RashRoadObstacle value,Vector3 position,bool sprite){state=value;ground=position;standing=transform.position;initial=transform.rotation;billboard=sprite;}
void OnEnable(){Camera.onPreCull+=Prepare;}void OnDisable(){Camera.onPreCull-=Prepare;}
/// <summary>
/// A broken sign falls over 0.2 s, rotating 90° along the course heading and dropping to 0.06 above
/// the ground.
/// </summary>
void Prepare(Camera camera){if(state==null)return;float t=state.Broken?Mathf.SmoothStep(0,1,Mathf.Clamp01(state.FallTime/.2f)):0;float heading=t>0?RashCourse.Heading(state.Distance):(billboard?camera.transform.eulerAngles.y:initial.eulerAngles.y);transform.rotation=Quaternion.Euler(90*t,heading,0);transform.position=Vector3.Lerp(standing,ground+Vector3.up*.06f,t);}}
public sealed class RashSceneryDetail:MonoBehaviour{public int Model;public float Distance,Lane;}
public sealed class RashScreenFade:MonoBehaviour{float duration,age;public float Alpha{get;private set;}
public void FromBlack(float seconds=.6f){duration=Mathf.Max(.01f,seconds);age=0;Alpha=1;}
/// <summary>
/// A duration of 0, set by Rollout or before any fade, freezes Alpha.
/// </summary>
public void Step(float dt){if(duration<=0)return;age+=Mathf.Max(0,dt);Alpha=1-Mathf.Clamp01(age/duration);}
// No black has appeared by 3.4s and the screen is fully black at 4.0s.
public void Rollout(float seconds){duration=0;Alpha=Mathf.InverseLerp(3.4f,4,seconds);}
/// <summary>
/// Depth -10000 draws the overlay on top of other GUI. The colour and depth are restored
/// afterwards.
/// </summary>
void OnGUI(){if(Alpha<=0)return;int depth=GUI.depth;Color color=GUI.color;GUI.depth=-10000;GUI.color=new Color(0,0,0,Alpha);GUI.DrawTexture(new Rect(0,0,Screen.width,Screen.height),Texture2D.whiteTexture);GUI.color=color;GUI.depth=depth;}}
