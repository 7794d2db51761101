/*
 * Composites a 320×72 cockpit image on each Build call. It copies the background, then draws the
 * timer, place, speed digits, bike bar, odometer reels, LED speed meter, health bars, names and
 * nitro count into one Color32 buffer, and uploads it to a single reused point-filtered texture.
 * Callers use top-down y coordinates, while Unity pixel arrays start at the bottom row, so every
 * writer flips rows. The sprite sheets are read once in the constructor.
 */
using UnityEngine;

/// <summary>Scaled cockpit art with live speed, time, places and health.</summary>
public sealed class RashHudGraphics
{
    private static readonly Color32 Black = new Color32(0, 0, 0, 255);
    private static readonly Color32 Dark = new Color32(0, 36, 36, 255);
    private static readonly Color32 Green = new Color32(0, 255, 0, 255);
    /// <summary>
    /// The character order matches the glyph order of the white font sheet, at 8 px per glyph.
    /// </summary>
    private const string WhiteChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ .:-/";

    private readonly Color32[] background;
    private readonly Color32[] pixels;
    private readonly Color32[] white;
    private readonly Color32[] green;
    private readonly Color32[] digits;
    private readonly Color32[] placeLabel;
    private readonly Color32[] reels;
    private Color32[] nameSymbols;
    private readonly Texture2D output;

    public Texture2D Texture => output;

    public RashHudGraphics()
    {
        background = Read("hud_base");
        white = Read("Hud/font_white");
        green = Read("Hud/font_green");
        reels = Read("Hud/odometer_reels");
        digits = Read("Hud/speed_digits");
        placeLabel = Read("Hud/place_label");
        // The buffer size matches the output texture. Every index below assumes a 320 px stride
        // and 72 rows.
        pixels = new Color32[320 * 72];
        output = new Texture2D(320, 72, TextureFormat.RGBA32, false)
        { name = "Live original cockpit", filterMode = FilterMode.Point };
    }

    private static Color32[] Read(string name)
    {
        Texture2D source = Resources.Load<Texture2D>("RoadRash3/" + name);
        // Readable textures are read directly. Others are blitted to a temporary render texture
        // and read back through a scratch Texture2D.
        if (source.isReadable) return source.GetPixels32();
        RenderTexture temporary = RenderTexture.GetTemporary(source.width, source.height, 0,
            RenderTextureFormat.ARGB32);
        RenderTexture previous = RenderTexture.active;
        Graphics.Blit(source, temporary);
        RenderTexture.active = temporary;
        var copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
        copy.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
        copy.Apply();
        Color32[] result = copy.GetPixels32();
        // The previously active render target is restored so later rendering does not go to the
        // temporary one.
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(temporary);
        Object.Destroy(copy);
        return result;
    }

    public Texture2D Build(float speed, float elapsed, int rank, float health, float bike, float miles,
        RashRaceState.Rival rival, int nitro = -1, bool boosting = false, string playerName = "PLAYER A",
        float maxSpeed = 58)
    {
        // Copying the background erases the previous frame's drawing.
        System.Array.Copy(background, pixels, pixels.Length);
        // Minutes wrap at 100 to keep two digits: 125.7 s shows as 02:05.
        CompactNumber(string.Format("{0:00}:{1:00}", Mathf.FloorToInt(elapsed / 60f) % 100,
            Mathf.FloorToInt(elapsed % 60f)), 108, 8, Green);

        RectFill(143, 8, 38, 16, Black);
        // Ranks other than 1–3 all take TH.
        string suffix = rank == 1 ? "ST" : rank == 2 ? "ND" : rank == 3 ? "RD" : "TH";
        string placeText = rank + suffix;
        // Centres the text in the 38 px box: "1ST" is 24 px wide, so it starts 7 px in.
        Text(placeText, 143 + (38 - placeText.Length * 8) / 2, 8);
        Blit(placeLabel, 32, 8, 0, 0, 32, 8, 144, 16);

        RectFill(142, 32, 36, 16, Black);
        string mph = DisplayMph(speed, maxSpeed, elapsed).ToString("000");
        for (int i = 0; i < 3; i++)
            Blit(digits, 120, 16, (mph[i] - '0') * 12, 0, 12, 16, 142 + i * 12, 32);

        RectFill(192, 11, 33, 5, Dark);
        Bar(194, 11, 31, 5, bike);

        Odometer(miles);

        RectFill(96, 24, 24, 23, Black);
        // leds runs 0–8. At half of top speed it is 4, so LEDs 0–3 are fully lit.
        float leds = Mathf.Clamp01(speed / Mathf.Max(1f, maxSpeed)) * 8f;
        var red = new Color32(255, 36, 0, 255);
        var deadRed = new Color32(73, 0, 0, 255);
        for (int i = 0; i < 8; i++)
        {
            int height = 20;
            int x = 97 + i * 3;
            RectFill(x, 47 - height, 1, height, i >= 6 ? deadRed : Dark);
            float f = Mathf.Clamp01(leds - i);
            // Lit heights grow with the index: 3, 5, 8, 10 and so on, capped at 20. The last two
            // LEDs use the red palette.
            int lit = Mathf.Min(height, 3 + Mathf.RoundToInt(i * 2.4f));
            if (f > 0) RectFill(x, 47 - lit, 1, lit,
                Color32.Lerp(i >= 6 ? deadRed : Dark, i >= 6 ? red : Green, f));
        }

        RectFill(1, 41, 86, 22, Black);
        RectFill(233, 41, 86, 22, Black);
        Bar(3, 42, 82, 3, health);
        // With no rival, the right bar is drawn empty.
        Bar(235, 42, 82, 3, rival?.Health ?? 0);
        playerName = RashPlayerProfile.CleanName(playerName);
        PlayerName(playerName, 3 + (82 - playerName.Length * 8) / 2, 49);
        string name = rival == null ? "NO RIDER" : rival.Name.ToUpperInvariant();
        Text(name, 235 + (82 - name.Length * 8) / 2, 49);

        if (nitro >= 0)
        {
            RectFill(132, 60, 56, 9, Black);
            Text((boosting ? "BOOST " : "NITRO ") + nitro, 132, 60);
        }

        output.SetPixels32(pixels);
        output.Apply(false);
        return output;
    }

    public static int DisplayMph(float speed, float maximum, float time)
    {
        int actual = Mathf.Clamp(Mathf.RoundToInt(speed*2.1f), 0, 999);
        // Within −0.05/+0.15 of top speed, the reading flickers between top mph and one less every
        // third of a second. For a maximum of 58, it alternates 122 and 121.
        if (maximum > 0 && speed >= maximum-0.05f && speed < maximum+0.15f)
            return Mathf.Clamp(Mathf.RoundToInt(maximum*2.1f)-Mathf.FloorToInt(time*3f)%2, 0, 999);
        return actual;
    }

    private void Odometer(float miles)
    {
        // Tenths of a mile go on the last reel: 12.34 miles becomes 123.4.
        float value = Mathf.Clamp(miles, 0f, 99.9f) * 10f;
        for (int reel = 0; reel < 3; reel++)
        {
            float stride = reel == 0 ? 100 : reel == 1 ? 10 : 1;
            int whole = Mathf.FloorToInt(value / stride), digit = whole % 10;
            // The last reel rolls continuously with the fraction. A higher reel moves only during
            // the final unit before it changes: at 129.5, reel 1 shows 2 half rolled towards 3.
            float fraction = reel == 2 ? value - Mathf.Floor(value) :
                Mathf.Clamp01(value - whole * stride - (stride - 1));
            int row = Mathf.Min(7, Mathf.FloorToInt(fraction * 8));
            for (int y = 0; y < 8; y++)
            for (int sx = 0; sx < 8; sx++)
            {
                int sy = y - row;
                int used = digit;
                // Rows shifted above the window come from the next digit, which makes the rolling
                // effect.
                if (sy < 0)
                {
                    sy += 8;
                    used = (digit + 1) % 10;
                }
                // The reel sheet is 80 px wide with ten 8 px digits. The target is an 8×8 cell per
                // reel starting at x=200, rows 24–31 from the top.
                pixels[(31 - y) * 320 + 200 + reel * 8 + sx] = reels[(7 - sy) * 80 + used * 8 + sx];
            }
        }
    }

    private void PlayerName(string text, int x, int y)
    {
        foreach (char c in text)
        {
            // Characters in the white font are drawn through Text. Any others use the gold menu
            // font, loaded on first need and tinted.
            if (WhiteChars.IndexOf(c) >= 0) Text(c.ToString(), x, y);
            else
            {
                nameSymbols ??= Read("Menus/font_gold");
                const string symbols = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ ?!,.;:$()+-'=/";
                int item = symbols.IndexOf(c);
                // A character in neither set leaves an 8 px gap.
                if (item < 0) { x += 8; continue; }
                Color32 symbolTint = new(219, 255, 255, 255);
                for (int sy = 0; sy < 8; sy++) for (int sx = 0; sx < 8; sx++)
                        if (nameSymbols[(7 - sy) * symbols.Length * 8 + item * 8 + sx].a > 0)
                            RectFill(x + sx, y + sy, 1, 1, symbolTint);
            }
            x += 8;
        }
    }

    private void Text(string text, int x, int y, bool timer = false)
    {
        // The timer set uses the green sheet and covers only digits and colon.
        string chars = timer ? "0123456789:" : WhiteChars;
        Color32[] source = timer ? green : white;
        int stride = chars.Length * 8;
        foreach (char raw in text.ToUpperInvariant())
        {
            int index = chars.IndexOf(raw);
            if (index >= 0) Blit(source, stride, 8, index * 8, 0, 8, 8, x, y);
            x += 8;
        }
    }

    private void CompactNumber(string text, int centerX, int y, Color32 tint)
    {
        int width = 0;
        // Digits advance 6 px and other characters 3 px, so "02:05" is 27 px wide.
        foreach (char c in text) width += char.IsDigit(c) ? 6 : 3;
        int x = centerX - (width - 1) / 2;
        foreach (char c in text)
        {
            // The green sheet holds 11 glyphs in 88 px, with the colon at index 10. Characters
            // other than digits, colon and '.' fall outside 0–10 and are only spaced.
            int index = c == ':' ? 10 : c - '0';
            int logicalWidth = c == ':' ? 2 : 5;
            if (c == '.')
            {
                RectFill(x, y + 6, 2, 1, tint);
            }
            else if (index >= 0 && index <= 10) for (int sy = 0; sy < 7; sy++) for (int offset = 0; offset < logicalWidth; offset++)
                    {
                        // Skips the glyph padding: digits start 2 px into their cell, the colon 3
                        // px.
                        int sx = index * 8 + (c == ':' ? 3 : 2) + offset;
                        if (green[(7 - sy) * 88 + sx].a > 0 && x + offset >= 0 && x + offset < 320 && y + sy >= 0 && y + sy < 72)
                            pixels[(71 - y - sy) * 320 + x + offset] = tint;
                    }
            x += char.IsDigit(c) ? 6 : 3;
        }
    }

    private void Bar(int x, int y, int width, int height, float health)
    {
        RectFill(x, y, width, height, Dark);
        // Health is on a 0–100 scale: green above 50, yellow above 25, otherwise red.
        Color32 color = health > 50 ? Green : health > 25 ? new Color32(255, 219, 0, 255) : new Color32(255, 36, 0, 255);
        RectFill(x, y, Mathf.RoundToInt(width * Mathf.Clamp01(health / 100)), height, color);
    }

    private void RectFill(int x, int y, int width, int height, Color32 color)
    {
        // Clips to the buffer and flips the top-down row into Unity's bottom-up index.
        for (int row = y; row < y + height; row++)
            for (int col = x; col < x + width; col++)
                if (col >= 0 && col < 320 && row >= 0 && row < 72)
                    pixels[(71 - row) * 320 + col] = color;
    }

    private void Blit(Color32[] source, int width, int height, int sx, int sy, int w, int h, int x, int y)
    {
        for (int row = 0; row < h; row++) for (int col = 0; col < w; col++)
            {
                int ox = x + col, oy = y + row;
                if (ox < 0 || ox >= 320 || oy < 0 || oy >= 72) continue;
                // Source sheets are bottom-up too, so sy and row are counted from the sheet's top.
                Color32 value = source[(height - 1 - sy - row) * width + sx + col];
                // Pixels with zero alpha are transparent and leave the buffer untouched.
                if (value.a != 0) pixels[(71 - oy) * 320 + ox] = value;
            }
    }

    public void Dispose() { if (output != null) Object.Destroy(output); }
}
