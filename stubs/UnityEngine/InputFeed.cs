// Stand-in for Unity: not a Unity API. The feed that plays the host's part for input: the player and the tests queue key, mouse,
// gamepad and USB joystick events; EngineLoop applies them at the start of the next frame (BeginFrame).
using System;
using System.Collections.Generic;
using IS = UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine
{
    public static class InputFeed
    {
        internal static int frame, nextId; internal static float mouseX, mouseY;
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        internal static readonly Dictionary<KeyCode, int> downAt = new Dictionary<KeyCode, int>();
        internal static readonly List<IS.InputDevice> devices = new List<IS.InputDevice>();
        internal static IS.Keyboard keyboard; internal static IS.Mouse mouse; internal static IS.Gamepad pad; internal static IS.Joystick joy;
        static readonly List<Action> queue = new List<Action>();
        static readonly List<(KeyCode key, bool down)> keyEvents = new List<(KeyCode key, bool down)>();
        static InputFeed() => Init();

        /// <summary>This frame's keyboard downs/ups in order (for Event.current in OnGUI). Mouse buttons are not included.</summary>
        public static IReadOnlyList<(KeyCode key, bool down)> KeyEvents => keyEvents;

        /// <summary>No pad, no joystick, nothing held or queued, a fresh Keyboard and Mouse; InputSystem.onEvent listeners dropped.</summary>
        public static void Reset() { IS.InputSystem.ClearListeners(); Init(); }
        static void Init()
        {
            frame = nextId = 0; mouseX = mouseY = 0; held.Clear(); downAt.Clear(); queue.Clear(); keyEvents.Clear(); devices.Clear();
            pad = null; joy = null; devices.Add(keyboard = new IS.Keyboard()); devices.Add(mouse = new IS.Mouse());
        }

        public static void Key(KeyCode key, bool down) => queue.Add(() => ApplyKey(key, down));

        /// <summary>x, y in GUI pixels (origin top-left); Input.mousePosition and Mouse.position read (x, Screen.height - y).</summary>
        public static void Mouse(int button, bool down, float x, float y)
        {
            if (button < 0 || button > 6) throw new ArgumentOutOfRangeException(nameof(button));
            queue.Add(() =>
            {
                mouseX = x; mouseY = y; int o = mouse.position.slot;
                Change(mouse, s => { s[o] = x; s[o + 1] = Screen.height - y; });
                ApplyKey(KeyCode.Mouse0 + button, down);
            });
        }

        /// <summary>control: buttonSouth buttonEast buttonWest buttonNorth start select leftShoulder rightShoulder leftTrigger rightTrigger dpad/up|down|left|right (x), dpad or leftStick (x y).</summary>
        public static void Pad(string control, float x, float y = 0) { var p = pad ??= new IS.Gamepad(); Set(p, Find(p, control), x, y); }
        public static void PadRemove() => queue.Add(() => { if (pad == null || !devices.Remove(pad)) return; Array.Clear(pad.state, 0, pad.state.Length); });
        /// <summary>control: "button1".."button12" (x) or "stick" (x y).</summary>
        public static void Joystick(string control, float x, float y = 0) { var j = joy ??= new IS.Joystick(); Set(j, Find(j, control), x, y); }

        public static void BeginFrame()
        {
            frame++; keyEvents.Clear();
            var q = queue.ToArray(); queue.Clear();
            foreach (var a in q) a();
        }

        static IS.InputControl Find(IS.InputDevice d, string control)
        {
            var c = string.IsNullOrEmpty(control) ? null : d.TryGetChildControl<IS.InputControl>(control);
            if (c == null || c is AxisControl a && a.calc != null) throw new ArgumentException("unknown " + d.name + " control '" + control + "'");
            return c;
        }

        static void Set(IS.InputDevice d, IS.InputControl c, float x, float y) => queue.Add(() =>
        {
            if (!devices.Contains(d)) devices.Add(d);
            if (c is DpadControl p) Change(d, s => { s[p.right.slot] = Math.Max(0, x); s[p.left.slot] = Math.Max(0, -x); s[p.up.slot] = Math.Max(0, y); s[p.down.slot] = Math.Max(0, -y); });
            else if (c is Vector2Control) Change(d, s => { s[c.slot] = x; s[c.slot + 1] = y; });
            else Change(d, s => s[c.slot] = x);
        });

        static void ApplyKey(KeyCode key, bool down)
        {
            if (held.Contains(key) == down) return;
            if (down) { held.Add(key); downAt[key] = frame; } else held.Remove(key);
            if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6)
            {
                // Mouse3 to Mouse6 are only tracked as held here, while Unity's Input System Mouse
                // has back and forward buttons.
                var b = key == KeyCode.Mouse0 ? mouse.leftButton : key == KeyCode.Mouse1 ? mouse.rightButton : key == KeyCode.Mouse2 ? mouse.middleButton : null;
                if (b != null) Change(mouse, s => s[b.slot] = down ? 1 : 0);
                return;
            }
            keyEvents.Add((key, down));
            if (keyboard.keys.TryGetValue(key, out var k)) Change(keyboard, s => s[k.slot] = down ? 1 : 0);
        }

        /// <summary>One state event: the new state is built, InputSystem.onEvent sees it, then it is applied and the buttons' edges are stamped.</summary>
        static void Change(IS.InputDevice d, Action<float[]> set)
        {
            var s = (float[])d.state.Clone(); set(s);
            IS.InputSystem.Raise(new InputEventPtr(d, s), d);
            foreach (var c in d.controls)
                if (c is ButtonControl b)
                {
                    bool was = b.Pressed(d.state), now = b.Pressed(s);
                    if (now && !was) b.pressFrame = frame;
                }
            d.state = s;
        }
    }
}
