/*
 * Emits a pooled trail of pixel-art smoke puffs behind a bike. Initialize builds a 12×12
 * procedural sprite and 28 hidden sprite renderers, and it must run before Step. Each Step ages,
 * moves, grows and fades the live puffs. While emit is true, Step also launches a new puff every
 * 0.035 seconds, reusing pool slots round-robin. Before each camera culls, the live puffs are
 * turned to that camera's yaw.
 */
using UnityEngine;

// Manually composited native-style pixel smoke, billboarded towards each camera's yaw.
public sealed class RashTireSmoke : MonoBehaviour {
    sealed class Puff { public Transform Root; public SpriteRenderer Image; public float Life; public Vector3 Velocity; }
    /// <summary>
    /// With a 0.8 s life and a 0.035 s emit interval, about 23 puffs are live at once, so the
    /// round-robin cursor normally reaches a puff that has already expired.
    /// </summary>
    readonly Puff[] pool = new Puff[28];
    Texture2D texture; Sprite sprite; int cursor; float emitTime;
    public int Emitted { get; private set; }
    public void Initialize() {
        texture = new Texture2D(12, 12, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
        Color32[] pixels = new Color32[12 * 12];
        for (int y = 0; y < 12; y++) for (int x = 0; x < 12; x++) {
            float r = new Vector2(x - 5.5f, y - 5.5f).magnitude;
            // Draws a disc of radius 4.8 pixels: solid inside 3.5, checkerboard in the outer ring,
            // and transparent everywhere else.
            if (r < 4.8f && (r < 3.5f || ((x + y) % 2 == 0))) pixels[y * 12 + x] = new Color32(205, 215, 220, 210);
        }
        // A pixelsPerUnit of 12 makes the sprite one world unit across at scale 1.
        texture.SetPixels32(pixels); texture.Apply(); sprite = Sprite.Create(texture, new Rect(0, 0, 12, 12), new Vector2(.5f, .5f), 12);
        for (int i = 0; i < pool.Length; i++) {
            var item = new GameObject("Pixel tire smoke"); item.transform.SetParent(transform, false);
            var image = item.AddComponent<SpriteRenderer>(); image.sprite = sprite; image.sortingOrder = 2; image.enabled = false;
            pool[i] = new Puff { Root = item.transform, Image = image };
        }
    }
    public void Step(float dt, bool emit, Transform bike, float speed = 0, float lean = 0) {
        foreach (var puff in pool) {
            puff.Life = Mathf.Max(0, puff.Life - dt); puff.Image.enabled = puff.Life > 0; if (puff.Life <= 0) continue;
            // Age runs from 0 to 1 over the 0.8 s life; e.g. Life 0.4 gives age 0.5, which means
            // scale 2.25 and alpha 0.5.
            float age = 1 - puff.Life / .8f;
            // Puffs rise at 0.8 units/s on top of their launch velocity, which decays by
            // exp(-0.65·dt) each step.
            puff.Root.position += (puff.Velocity + Vector3.up * .8f) * dt; puff.Velocity *= Mathf.Exp(-.65f * dt);
            puff.Root.localScale = Vector3.one * (1 + age * 2.5f); puff.Image.color = new Color(1, 1, 1, 1 - age);
        }
        emitTime -= dt;
        if (emit && emitTime <= 0) {
            var puff = pool[cursor++ % pool.Length]; puff.Life = .8f; puff.Image.enabled = true; puff.Image.color = Color.white;
            // Side follows the sign of the lean once its magnitude exceeds 0.1; otherwise it
            // alternates with the cursor parity.
            Vector3 back = new Vector3(bike.forward.x, 0, bike.forward.z).normalized, side = Vector3.Cross(Vector3.up, back) * (Mathf.Abs(lean) > .1f ? Mathf.Sign(lean) : (cursor % 2 == 0 ? 1 : -1));
            puff.Root.position = bike.position - back * .45f + side * .65f + Vector3.up * .45f;
            // Launch velocity is 88% of speed along the flattened bike direction plus 2 units/s
            // sideways.
            puff.Root.localScale = Vector3.one; puff.Velocity = back * (speed * .88f) + side * 2f;
            emitTime = .035f; Emitted++;
        }
    }
    /// <summary>
    /// The null checks allow a reset before Initialize has filled the pool.
    /// </summary>
    public void ResetPuffs() { foreach (Puff puff in pool) if (puff != null) { puff.Life = 0; puff.Image.enabled = false; } Emitted = 0; emitTime = 0; }
    void OnEnable() => Camera.onPreCull += Prepare;
    void OnDisable() => Camera.onPreCull -= Prepare;
    /// <summary>
    /// This runs once per rendering camera, so each camera sees the puffs facing its own yaw.
    /// </summary>
    void Prepare(Camera camera) {
        float yaw = camera.transform.eulerAngles.y;
        foreach (Puff puff in pool) if (puff != null && puff.Life > 0) puff.Root.rotation = Quaternion.Euler(0, yaw, 0);
    }
    void OnDestroy() { if (sprite) Destroy(sprite); if (texture) Destroy(texture); }
}
