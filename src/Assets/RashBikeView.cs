using UnityEngine;

// MSGBOX.C/CARS.C behaviour: the player bike hides its own tail light in side mirrors.
public sealed class RashBikeView : MonoBehaviour
{
    Transform bike;
    SpriteRenderer image;
    Material roadMaterial, mirrorMaterial;
    Camera leftMirror, rightMirror;
    Quaternion savedRotation;
    bool prepared;

    public bool HidingTailLight { get; private set; }
    public void Initialize(Transform root, Material mirror)
    {
        bike = root;
        image = GetComponent<SpriteRenderer>();
        roadMaterial = image.sharedMaterial;
        mirrorMaterial = mirror;
    }
    public void SetMirrors(Camera left, Camera right) { leftMirror = left; rightMirror = right; }

    void OnEnable() { Camera.onPreCull += PrepareForCamera; Camera.onPostRender += RestoreAfterCamera; }
    /// <summary>
    /// Restores directly because no onPostRender arrives after unsubscribing; the camera argument
    /// is ignored.
    /// </summary>
    void OnDisable() { Camera.onPreCull -= PrepareForCamera; Camera.onPostRender -= RestoreAfterCamera; RestoreAfterCamera(null); }
    public void PrepareForCamera(Camera camera)
    {
        if (!image || !bike || !camera) return;
        // Only the first camera saves the rotation; a later camera would otherwise save an already
        // turned one.
        if (!prepared) savedRotation = transform.rotation;
        prepared = true;
        Vector3 toCamera = camera.transform.position - bike.position;
        toCamera.y = 0;
        // Only a mirror camera horizontally ahead of the bike hides the tail light; height is
        // ignored.
        HidingTailLight = (camera == leftMirror || camera == rightMirror) && Vector3.Dot(bike.forward, toCamera) > 0;
        image.sharedMaterial = HidingTailLight && mirrorMaterial ? mirrorMaterial : roadMaterial;
        // Mirror images are genuinely reflected. Their rider and bike sprite artwork
        // instead faces the game camera around its own vertical axis, then rolls with
        // the bike so it remains attached to the cockpit/sideways in corners.
        transform.rotation = Quaternion.Euler(0, camera.transform.eulerAngles.y, bike.eulerAngles.z);
    }

    public void RestoreAfterCamera(Camera camera)
    {
        // Cameras that returned early from preparation also arrive here and must not reapply
        // savedRotation.
        if (!prepared) return;
        transform.rotation = savedRotation;
        if (image) image.sharedMaterial = roadMaterial;
        HidingTailLight = false;
        prepared = false;
    }
}
