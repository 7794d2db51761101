/*
 * Draws a held weapon as a five-point line over a wider black outline, both children of the rider
 * so points stay local. SetWeapon builds the lines once, on the first non-None weapon. PlaySwing
 * restarts the swing clock, Step advances it until the weapon's swing duration, and Draw rebuilds
 * the shape on every call and in LateUpdate. When the rider animation has a native clip for the
 * weapon, the lines stay hidden and Visible follows the animation frame instead. Tip and Grip
 * expose scaled positions.
 */
using UnityEngine;

public sealed class RashWeaponVisual : MonoBehaviour
{
    private LineRenderer line,outline;
    private Material material;
    private RashRiderAnimation riderAnimation;
    private RashWeapon weapon;
    private float swingTime;
    private bool left;
    private readonly Vector3[] points=new Vector3[5];
    /// <summary>
    /// Widths use this only when the lines are built; points use it on every Draw.
    /// </summary>
    public float SizeScale=1f;
    public bool Swinging{get;private set;}
    public Vector3 Tip{get;private set;}
    public Vector3 Grip{get;private set;}
    public bool UsesNativeWeapon{get{return riderAnimation&&riderAnimation.HasNativeWeaponClip(weapon);}}
    public bool Visible{get{return UsesNativeWeapon
        ? Swinging&&riderAnimation.CurrentFrame.StartsWith("weapon_")&&!riderAnimation.CurrentFrame.EndsWith("_00")
        : line&&line.enabled;}}
    public void SetWeapon(RashWeapon value)
    {
        weapon=value;
        if(!line&&weapon!=RashWeapon.None)
        {
            riderAnimation=GetComponent<RashRiderAnimation>();
            material=new Material(Shader.Find("Sprites/Default"));
            // The wider outline sorts one step lower, so it shows as a border behind the coloured
            // line.
            outline=CreateLine("Weapon outline",0.14f,9); line=CreateLine("Held weapon",0.075f,10);
            outline.startColor=outline.endColor=Color.black;
        }
        if(weapon==RashWeapon.None)
            Swinging=false;
        Draw();
    }
    private LineRenderer CreateLine(string name,float width,int order)
    {
        GameObject child=new(name);child.transform.SetParent(transform,false);
        // Local-space points move with the rider's transform.
        LineRenderer result=child.AddComponent<LineRenderer>();result.useWorldSpace=false;
        result.startWidth=result.endWidth=width*SizeScale;result.sharedMaterial=material;
        result.sortingOrder=order;result.numCapVertices=2;return result;
    }
    public void PlaySwing(bool attackLeft)
    {
        left=attackLeft;swingTime=0;Swinging=true;Draw();
    }
    public void StopSwing(){Swinging=false;Draw();}
    public void Step(float dt)
    {
        if(Swinging)
        {swingTime+=Mathf.Max(0,dt);if(swingTime>=RashCombat.WeaponSwingDuration(weapon))Swinging=false;}
        Draw();
    }
    private void LateUpdate(){Draw();}
    /// <summary>
    /// Stopping here keeps a re-enabled rider from resuming mid-swing.
    /// </summary>
    private void OnDisable(){StopSwing();}
    private void Draw()
    {
        // Enabling is set before the early returns so the lines hide whenever the weapon is not
        // drawn.
        if(!line)return;line.enabled=outline.enabled=weapon!=RashWeapon.None&&Swinging&&!UsesNativeWeapon;
        if(!Swinging||weapon==RashWeapon.None)return;
        float side=left?-1f:1f,angleDegrees=50f;
        if(Swinging)
        {
            // A guaranteed wind-up prevents the weapon from snapping from the idle pose to its hit.
            float start=weapon==RashWeapon.Club?145f:weapon==RashWeapon.Crowbar?-90f:weapon==RashWeapon.Chain?165f:15f;
            float end=weapon==RashWeapon.Club?-45f:weapon==RashWeapon.Crowbar?35f:weapon==RashWeapon.Chain?-10f:0;
            // The first 0.42 s eases from start to end; the rest returns linearly to 50 over
            // 0.3134 s, 0.7334 s in total. For the club at 0.21 s, SmoothStep gives 0.5, so 145 to
            // -45 yields 50.
            angleDegrees=swingTime<=.42f?Mathf.Lerp(start,end,Mathf.SmoothStep(0,1,swingTime/.42f))
                : Mathf.Lerp(end,50,(swingTime-.42f)/.3134f);
        }
        float angle=angleDegrees*Mathf.Deg2Rad;
        // This rises from 0 to 1 at mid-swing and falls to 0 at 0.7334 s.
        float activeFrame=Swinging?Mathf.Sin(Mathf.PI*Mathf.Clamp01(swingTime/.7334f)):0;
        // The back-swing poses have their own grip points.
        Vector2 nativeGrip=riderAnimation&&riderAnimation.CurrentFrame=="frame_02"?new(82,27)
            :riderAnimation&&riderAnimation.CurrentFrame=="frame_01"?new(60,23):new(59,37);
        // Pixel grip is taken relative to (48, 76), with y flipped, at 16.842106 pixels per unit:
        // (59, 37) gives x = side * 0.653 and y = 2.316.
        Vector3 grip=new(side*(nativeGrip.x-48)/16.842106f,(76-nativeGrip.y)/16.842106f,-.08f);
        Grip=grip*SizeScale;
        float length=weapon==RashWeapon.Chain?1.35f:weapon==RashWeapon.Club?.95f:1.1f;
        // The prod reaches 0.65 of its length at the ends of the swing and 1.3 at mid-swing.
        if(weapon==RashWeapon.CattleProd&&Swinging)length*=.65f+.65f*activeFrame;
        Vector3 direction=new(side*Mathf.Cos(angle),Mathf.Sin(angle),0);
        for(int i=0;i<5;i++)
        {
            float t=i/4f;points[i]=grip+direction*length*t;
            // The chain is drawn as a slack rope between key points.
            if(weapon==RashWeapon.Chain)points[i].y-=Mathf.Sin(t*Mathf.PI)*(.12f+Mathf.Sin(swingTime*13)*.18f);
            // The crowbar's claw bends back at the tip.
            if(weapon==RashWeapon.Crowbar&&i==4)points[i]+=new Vector3(-side*.17f,.12f,0);
            // The cattle prod zig-zags briefly mid-swing.
            if(weapon==RashWeapon.CattleProd&&i>0&&Swinging&&swingTime>.30f&&swingTime<.5f)points[i].y+=i%2==0?.07f:-.07f;
            // Scaling after shaping lets the sag, claw and zig-zag offsets scale too.
            points[i]*=SizeScale;
        }
        Tip=points[4];line.positionCount=outline.positionCount=5;line.SetPositions(points);outline.SetPositions(points);
        Color colour=weapon==RashWeapon.CattleProd?Color.cyan:weapon==RashWeapon.Club?new Color(.8f,.5f,.2f)
            :weapon==RashWeapon.Chain?new Color(.85f,.8f,.55f):new Color(.8f,.82f,.85f);
        line.startColor=line.endColor=colour;
    }
    /// <summary>
    /// The material is created in SetWeapon and owned here.
    /// </summary>
    private void OnDestroy() { if(material)Destroy(material); }
}
