/*
 * Draws one traffic vehicle as a ground-anchored sprite billboard that changes with the viewing
 * camera. A car family's four front and four rear view textures become sprites, reloaded when the
 * family or country changes. Before each camera culls, the horizontal angle from vehicle to camera
 * picks one view. The sprite is then flipped, pushed out to the vehicle face nearest the camera
 * and turned to the camera's yaw. Initialize must run first; until it sets the renderer and
 * vehicle, PrepareForCamera does nothing.
 */
using UnityEngine;

public sealed class RashTrafficVisual : MonoBehaviour
{
    private SpriteRenderer image;
    private Transform vehicle;
    /// <summary>
    /// Index 0 to 2 are angled views; index 3 is the side view.
    /// </summary>
    private readonly Sprite[] front = new Sprite[4], rear = new Sprite[4];
    public bool SideViewOnly;
    public bool ShowingFront { get; private set; }
    public float ViewAngle { get; private set; }
    public float VisibleWidth { get; private set; }
    public int NativeType { get; private set; } = -1;
    /// <summary>
    /// Starting at -1 makes the first SetNativeType call with a non-negative country reload views.
    /// </summary>
    public int CountryIndex { get; private set; } = -1;
    public string Family { get; private set; }
    public string SideTextureName { get { return Family + "_rear_3"; } }
    public static readonly string[] Families = { "roadster", "pickup", "sedan", "suv", "sports", "truck" };
    public void Initialize(Transform root, int variant = 0)
    { vehicle = root; image = GetComponent<SpriteRenderer>(); Family = Families[Mathf.Abs(variant) % Families.Length]; LoadViews("RoadRash3/Vehicles/"); }
    public void SetNativeType(int type, int country)
    {
        string family = Families[RashTrafficCatalog.Family(type)]; NativeType = type;
        // An unchanged family and country keeps the current sprites instead of destroying and
        // rebuilding them.
        if (CountryIndex == country && Family == family) return;
        CountryIndex = country; Family = family; LoadViews("RoadRash3/" + RashTrafficCatalog.Country(country).assetRoot + "/");
    }
    private void LoadViews(string root)
    {
        // Views 0 to 2 take their pixels-per-unit from view 0's width over VehicleWidth, so all
        // angled views share one scale.
        Texture2D f=Resources.Load<Texture2D>(root+Family+"_front_0"),
            r=Resources.Load<Texture2D>(root+Family+"_rear_0");
        for(int i=0;i<4;i++) {
            // Sprites made here are owned objects, so old ones are destroyed before being
            // replaced.
            if(front[i]) Destroy(front[i]);
            if(rear[i])Destroy(rear[i]);
            // Index 3 passes 0 so Make scales the side view by vehicle length instead.
            front[i]=Make(Resources.Load<Texture2D>(root+Family+"_front_"+i),i==3?0:f.width/RashTraffic.VehicleWidth);
            rear[i]=Make(Resources.Load<Texture2D>(root+Family+"_rear_"+i),i==3?0:r.width/RashTraffic.VehicleWidth);
        }
        image.sprite=rear[0];
    }
    private static Sprite Make(Texture2D texture,float pixelsPerUnit)
    {
        if(pixelsPerUnit==0)pixelsPerUnit=texture.width/RashTraffic.VehicleLength;
        // The bottom-centre pivot keeps the sprite standing on the vehicle position.
        return Sprite.Create(texture,new Rect(0,0,texture.width,texture.height),new Vector2(.5f,0),pixelsPerUnit,0,SpriteMeshType.FullRect);
    }
    private void OnEnable() { Camera.onPreCull += PrepareForCamera; }
    private void OnDisable() { Camera.onPreCull -= PrepareForCamera; }
    public void PrepareForCamera(Camera camera)
    {
        if (!image || !vehicle || !camera) return;
        Vector3 toCamera = camera.transform.position - vehicle.position; toCamera.y = 0; Vector3 n = toCamera.normalized;
        float forward = Vector3.Dot(vehicle.forward,n), side = Vector3.Dot(vehicle.right,n);
        // Taking the absolute forward component folds front and rear into -90 to 90 degrees: a
        // camera dead ahead gives 0 and bucket 0, one at 45 degrees gives bucket 2.
        ShowingFront = forward > 0; ViewAngle = Mathf.Atan2(side,Mathf.Abs(forward)) * Mathf.Rad2Deg;
        float absoluteAngle = Mathf.Abs(ViewAngle); int bucket = absoluteAngle > 70 ? 3 : absoluteAngle > 40 ? 2 : absoluteAngle > 12 ? 1 : 0;
        bool sideOnly = SideViewOnly || bucket == 3;
        image.sprite = sideOnly ? rear[3] : (ShowingFront ? front[bucket] : rear[bucket]);
        image.flipX = sideOnly ? Vector3.Dot(vehicle.forward,camera.transform.right)<0 : side<0;
        // Scale is reset so the bounds below measure the sprite at unit size.
        transform.localScale = Vector3.one;
        VisibleWidth = image.sprite.bounds.size.x;
        // Head-on (forward 1, side 0) this is half the length; broadside it is half the width.
        float depth = (Mathf.Abs(forward) * RashTraffic.VehicleLength + Mathf.Abs(side) * RashTraffic.VehicleWidth) * .5f;
        transform.position = vehicle.position + n * depth;
        transform.rotation = Quaternion.Euler(0, camera.transform.eulerAngles.y, 0);
    }
    private void OnDestroy(){foreach(Sprite s in front)if(s)Destroy(s);foreach(Sprite s in rear)if(s)Destroy(s);}
}
