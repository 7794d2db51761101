/*
 * Initialize adds a RawImage behind the road view, covering the bottom 9/28 of their shared
 * parent, and a camera that renders into a 796x144 texture shown by that image. Each LateUpdate
 * copies the source camera's settings and pose, then applies a projection so only the matching
 * strip of the world is drawn. SetVisible toggles the image and camera together, and OnDestroy
 * releases both and the texture.
 */
using UnityEngine;
using UnityEngine.UI;

// MSGBOX.C lets music and cut-out replays continue behind its cockpit message.
// Unity's main UI camera would otherwise clear the world render first, so keep
// a second synchronized world camera and let the cut-out UI camera draw over it.
public sealed class RashCockpitUnderlay : MonoBehaviour
{
    Camera source;
    Camera extension;
    RenderTexture texture;
    RawImage image;
    bool visible;

    public void Initialize(Camera camera, RawImage roadView)
    {
        source = camera;
        GameObject imageObject = new GameObject("World behind cockpit", typeof(RectTransform), typeof(RawImage));
        imageObject.transform.SetParent(roadView.transform.parent, false);
        // As the first sibling, the image draws beneath the rest of the UI.
        imageObject.transform.SetAsFirstSibling();
        image = imageObject.GetComponent<RawImage>();
        image.raycastTarget = false;
        image.rectTransform.anchorMin = Vector2.zero;
        image.rectTransform.anchorMax = new Vector2(1f, 9f / 28f);
        image.rectTransform.offsetMin = image.rectTransform.offsetMax = Vector2.zero;
        texture = new RenderTexture(796, 144, 16, RenderTextureFormat.ARGB32) { filterMode = FilterMode.Point, antiAliasing = 1 };
        texture.Create();
        image.texture = texture;

        GameObject extensionObject = new GameObject("Cockpit cutout camera");
        extension = extensionObject.AddComponent<Camera>();
        Refresh();
    }

    public void SetVisible(bool value)
    {
        visible = value;
        if (image) image.enabled = value;
        if (extension) extension.enabled = value;
    }

    public void Refresh()
    {
        if (!source || !extension) return;
        extension.CopyFrom(source);
        extension.targetTexture = texture;
        // The slightly lower depth makes this camera render before the source camera.
        extension.depth = source.depth - 0.1f;
        extension.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
        Matrix4x4 cutOut = Matrix4x4.identity;
        // Scaling clip y by 28/9 and offsetting it by 19/9 maps the bottom strip of the view, y
        // from -1 to -10/28, onto the full -1..1 range, so that strip fills the texture.
        cutOut.m11 = 28f / 9f;
        cutOut.m13 = 19f / 9f;
        extension.projectionMatrix = cutOut * source.projectionMatrix;
        extension.enabled = visible;
    }

    void LateUpdate() { Refresh(); }
    void OnDestroy()
    {
        if (extension) Destroy(extension.gameObject);
        if (image) Destroy(image.gameObject);
        if (texture) { texture.Release(); Destroy(texture); }
    }
}
