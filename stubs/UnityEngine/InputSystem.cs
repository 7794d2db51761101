// Stand-in for Unity: the Input System package (UnityEngine.InputSystem, .Controls, .LowLevel). Devices hold a float state block;
// InputFeed (UnityEngine) changes it one state event at a time, raising InputSystem.onEvent before each change is applied.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        /// <summary>
        /// Each read copies the device list into a new array, where Unity returns a
        /// ReadOnlyArray&lt;InputDevice&gt; without copying.
        /// </summary>
        public static IReadOnlyList<InputDevice> devices => InputFeed.devices.ToArray();
        public static event Action<InputEventPtr, InputDevice> onEvent;
        internal static void Raise(InputEventPtr e, InputDevice d)
        {
            if (onEvent == null) return;
            foreach (Action<InputEventPtr, InputDevice> h in onEvent.GetInvocationList())
                try { h(e, d); } catch (Exception x) { Debug.LogException(x); }
        }
        internal static void ClearListeners() => onEvent = null;
    }

    public abstract class InputControl
    {
        internal InputDevice dev; internal InputControl par; internal int slot; internal bool synth;
        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public string layout { get; internal set; }
        public string path => par == null ? "/" + name : par.path + "/" + name;
        public InputDevice device => dev;
        public InputControl parent => par;
        /// <summary>
        /// Always false in this stub, where Unity reports true for controls that their layout marks
        /// as noisy.
        /// </summary>
        public bool noisy => false;
        public bool synthetic => synth;
        /// <summary>
        /// Only an exact, case-insensitive match on the joined path is found here, searched among
        /// the device's own controls; Unity's version resolves the argument as a control path, so
        /// wildcards and usages can also match.
        /// </summary>
        public TControl TryGetChildControl<TControl>(string path) where TControl : InputControl
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException(nameof(path));
            string full = this.path + "/" + path;
            foreach (var c in dev.controls)
                if (string.Equals(c.path, full, StringComparison.OrdinalIgnoreCase))
                    return c as TControl ?? throw new InvalidOperationException($"Expected control '{full}' to be of type '{typeof(TControl).Name}' but is of type '{c.GetType().Name}' instead!");
            return null;
        }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal abstract TValue Read(float[] s);
        public TValue ReadValue() => Read(dev.state);
        public TValue ReadValueFromEvent(InputEventPtr inputEvent) => inputEvent.device == dev && inputEvent.state != null ? Read(inputEvent.state) : default;
    }

    public struct InputDeviceDescription
    {
        public string interfaceName { get; set; }
        public string manufacturer { get; set; }
        public string product { get; set; }
        public string capabilities { get; set; }
    }

    public class InputDevice : InputControl
    {
        internal readonly List<InputControl> controls = new List<InputControl>(); internal float[] state = new float[0];
        public IReadOnlyList<InputControl> allControls => controls;
        public InputDeviceDescription description { get; internal set; }
        public bool added => InputFeed.devices.Contains(this);
        /// <summary>
        /// Always true in this stub, where Unity's device reports false once it has been disabled.
        /// </summary>
        public bool enabled => true;
        public int deviceId { get; }
        internal InputDevice(string name, string layout, string display, InputDeviceDescription desc)
        { dev = this; this.name = name; this.layout = layout; displayName = display; description = desc; deviceId = ++InputFeed.nextId; }
        internal T Add<T>(string n, int slots = 1, InputControl p = null, bool synthetic = false) where T : InputControl, new()
        {
            var c = new T { dev = this, par = p ?? this, slot = state.Length, synth = synthetic, name = n, displayName = n, layout = typeof(T).Name.Replace("Control", "") };
            state = new float[state.Length + slots]; controls.Add(c); return c;
        }
        internal ButtonControl Derived(InputControl p, string n, Func<float[], float> f) { var b = Add<ButtonControl>(n, 0, p, true); b.calc = f; return b; }
        internal StickControl Stick(string n)
        {
            var st = Add<StickControl>(n, 2); int o = st.slot;
            Derived(st, "up", s => Math.Max(0f, s[o + 1])); Derived(st, "down", s => Math.Max(0f, -s[o + 1]));
            Derived(st, "left", s => Math.Max(0f, -s[o])); Derived(st, "right", s => Math.Max(0f, s[o])); return st;
        }
    }

    public class Gamepad : InputDevice
    {
        public ButtonControl buttonSouth { get; } public ButtonControl buttonEast { get; } public ButtonControl leftTrigger { get; } public ButtonControl rightTrigger { get; }
        public ButtonControl startButton { get; } public DpadControl dpad { get; } public StickControl leftStick { get; }
        public static Gamepad current => InputFeed.pad != null && InputFeed.pad.added ? InputFeed.pad : null;
        internal Gamepad() : base("Gamepad", "Gamepad", "Gamepad", new InputDeviceDescription { interfaceName = "XInput", product = "Xbox Controller" })
        {
            buttonSouth = Add<ButtonControl>("buttonSouth"); buttonEast = Add<ButtonControl>("buttonEast"); Add<ButtonControl>("buttonWest"); Add<ButtonControl>("buttonNorth");
            Add<ButtonControl>("leftShoulder"); Add<ButtonControl>("rightShoulder"); leftTrigger = Add<ButtonControl>("leftTrigger"); rightTrigger = Add<ButtonControl>("rightTrigger");
            startButton = Add<ButtonControl>("start"); Add<ButtonControl>("select");
            var d = dpad = Add<DpadControl>("dpad", 0);
            d.up = Add<ButtonControl>("up", 1, d); d.down = Add<ButtonControl>("down", 1, d); d.left = Add<ButtonControl>("left", 1, d); d.right = Add<ButtonControl>("right", 1, d);
            leftStick = Stick("leftStick");
        }
        // Stand-in only: the speeds last given to SetMotorSpeeds.
        public float lowFrequencyMotorSpeed { get; private set; }
        public float highFrequencyMotorSpeed { get; private set; }
        public virtual void SetMotorSpeeds(float lowFrequency, float highFrequency)
        {
            if (!added) throw new InvalidOperationException("Cannot send commands to device '" + name + "': it is not added");
            lowFrequencyMotorSpeed = lowFrequency; highFrequencyMotorSpeed = highFrequency;
        }
    }

    public class Keyboard : InputDevice
    {
        internal readonly Dictionary<KeyCode, KeyControl> keys = new Dictionary<KeyCode, KeyControl>();
        public static Keyboard current => InputFeed.keyboard != null && InputFeed.keyboard.added ? InputFeed.keyboard : null;
        internal Keyboard() : base("Keyboard", "Keyboard", "Keyboard", new InputDeviceDescription { interfaceName = "RawInput" })
        {
            var t = new List<(KeyCode, string)> { (KeyCode.Return, "enter"), (KeyCode.KeypadEnter, "numpadEnter"), (KeyCode.Escape, "escape"), (KeyCode.Space, "space"),
                (KeyCode.UpArrow, "upArrow"), (KeyCode.DownArrow, "downArrow"), (KeyCode.LeftArrow, "leftArrow"), (KeyCode.RightArrow, "rightArrow"),
                (KeyCode.LeftAlt, "leftAlt"), (KeyCode.RightAlt, "rightAlt"), (KeyCode.LeftShift, "leftShift"), (KeyCode.RightShift, "rightShift"), (KeyCode.LeftControl, "leftCtrl"), (KeyCode.RightControl, "rightCtrl") };
            for (int i = 0; i < 26; i++) t.Add((KeyCode.A + i, ((char)('a' + i)).ToString()));
            for (int i = 0; i < 10; i++) t.Add((KeyCode.Alpha0 + i, "digit" + i));
            for (int i = 0; i < 12; i++) t.Add((KeyCode.F1 + i, "f" + (i + 1)));
            // Only the keys in this table get a control, where Unity's Keyboard has a control for
            // every key it supports.
            foreach (var (k, n) in t) keys[k] = Add<KeyControl>(n);
        }
        public KeyControl aKey => keys[KeyCode.A]; public KeyControl dKey => keys[KeyCode.D]; public KeyControl sKey => keys[KeyCode.S]; public KeyControl pKey => keys[KeyCode.P]; public KeyControl rKey => keys[KeyCode.R];
        public KeyControl upArrowKey => keys[KeyCode.UpArrow]; public KeyControl downArrowKey => keys[KeyCode.DownArrow]; public KeyControl leftArrowKey => keys[KeyCode.LeftArrow]; public KeyControl rightArrowKey => keys[KeyCode.RightArrow];
        public KeyControl enterKey => keys[KeyCode.Return]; public KeyControl numpadEnterKey => keys[KeyCode.KeypadEnter]; public KeyControl escapeKey => keys[KeyCode.Escape];
        public KeyControl leftAltKey => keys[KeyCode.LeftAlt]; public KeyControl rightAltKey => keys[KeyCode.RightAlt];
        public KeyControl f1Key => keys[KeyCode.F1]; public KeyControl f2Key => keys[KeyCode.F2]; public KeyControl f4Key => keys[KeyCode.F4]; public KeyControl f5Key => keys[KeyCode.F5]; public KeyControl f6Key => keys[KeyCode.F6];
    }

    public class Mouse : InputDevice
    {
        public Vector2Control position { get; } public ButtonControl leftButton { get; } public ButtonControl rightButton { get; } public ButtonControl middleButton { get; }
        internal Mouse() : base("Mouse", "Mouse", "Mouse", default) { position = Add<Vector2Control>("position", 2); leftButton = Add<ButtonControl>("leftButton"); rightButton = Add<ButtonControl>("rightButton"); middleButton = Add<ButtonControl>("middleButton"); }
    }
    /// <summary>
    /// Pen and Touchscreen have no controls in this stub, unlike Unity's, which expose pointer
    /// controls such as position and press.
    /// </summary>
    public class Pen : InputDevice { internal Pen() : base("Pen", "Pen", "Pen", default) { } }
    public class Touchscreen : InputDevice { internal Touchscreen() : base("Touchscreen", "Touchscreen", "Touchscreen", default) { } }

    /// <summary>A generic USB HID joystick: buttons "button1".."button12" and a "stick".</summary>
    public class Joystick : InputDevice
    {
        internal Joystick() : base("USBJoystick", "HID::Generic USB Joystick", "USB Joystick",
            new InputDeviceDescription { interfaceName = "HID", manufacturer = "Generic", product = "USB Joystick", capabilities = "{\"vendorId\":121,\"productId\":6,\"usage\":4,\"usagePage\":1}" })
        { for (int i = 1; i <= 12; i++) Add<ButtonControl>("button" + i); Stick("stick"); }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float> { internal Func<float[], float> calc; internal override float Read(float[] s) => calc != null ? calc(s) : s[slot]; }
    public class ButtonControl : AxisControl
    {
        internal int pressFrame = -1;
        internal bool Pressed(float[] s) => Read(s) >= .5f;
        public bool isPressed => Pressed(dev.state);
        public bool wasPressedThisFrame => pressFrame == InputFeed.frame;
    }
    public class KeyControl : ButtonControl { }
    public class Vector2Control : InputControl<Vector2> { internal override Vector2 Read(float[] s) => new Vector2(s[slot], s[slot + 1]); }
    public class StickControl : Vector2Control { }
    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; internal set; } public ButtonControl down { get; internal set; } public ButtonControl left { get; internal set; } public ButtonControl right { get; internal set; }
        internal override Vector2 Read(float[] s)
        {
            float x = right.Read(s) - left.Read(s), y = up.Read(s) - down.Read(s), k = x != 0 && y != 0 ? .70710677f : 1f;
            return new Vector2(x * k, y * k);
        }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public interface IInputEventTypeInfo { int typeStatic { get; } }
    public struct StateEvent : IInputEventTypeInfo { public const int Type = 0x53544154; public int typeStatic => Type; }
    /// <summary>One event: the device and its whole state block after the change (a full StateEvent).</summary>
    public struct InputEventPtr
    {
        internal readonly InputDevice device; internal readonly float[] state; readonly int type;
        internal InputEventPtr(InputDevice d, float[] s) { device = d; state = s; type = StateEvent.Type; }
        public bool valid => device != null;
        public bool IsA<TOtherEvent>() where TOtherEvent : struct, IInputEventTypeInfo => valid && default(TOtherEvent).typeStatic == type;
    }
}
