// A plain stand-in for the Godot engine's C# API: keys, input events, the input map with the
// built-in ui_* actions, and Input's pressed state.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public enum Key : long
    {
        None = 0, Special = 4194304,
        Escape = 4194305, Tab = 4194306, Backtab = 4194307, Backspace = 4194308, Enter = 4194309, KpEnter = 4194310,
        Insert = 4194311, Delete = 4194312, Pause = 4194313, Home = 4194317, End = 4194318,
        Left = 4194319, Up = 4194320, Right = 4194321, Down = 4194322, Pageup = 4194323, Pagedown = 4194324,
        Shift = 4194325, Ctrl = 4194326, Meta = 4194327, Alt = 4194328, Capslock = 4194329,
        F1 = 4194332, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Space = 32, Apostrophe = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Key0 = 48, Key1, Key2, Key3, Key4, Key5, Key6, Key7, Key8, Key9,
        Semicolon = 59, Equal = 61,
        A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Bracketleft = 91, Backslash = 92, Bracketright = 93, Quoteleft = 96,
    }

    public enum MouseButton : long { None = 0, Left = 1, Right = 2, Middle = 3, WheelUp = 4, WheelDown = 5 }
    public enum JoyButton : long { Invalid = -1, A = 0, B = 1, X = 2, Y = 3 }

    public class InputEvent : Resource
    {
        public int Device { get; set; }
        public virtual bool IsPressed() => false;
        public bool IsEcho() => this is InputEventKey k && k.Echo;
        public bool IsAction(StringName action, bool exactMatch = false) => InputMap.EventMatches(action, this);
        public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) => IsPressed() && (allowEcho || !IsEcho()) && IsAction(action);
        public bool IsActionReleased(StringName action, bool exactMatch = false) => !IsPressed() && IsAction(action);
        public string AsText() => ToString();
    }
    public class InputEventWithModifiers : InputEvent
    {
        public bool ShiftPressed { get; set; }
        public bool CtrlPressed { get; set; }
        public bool AltPressed { get; set; }
        public bool MetaPressed { get; set; }
    }
    public class InputEventKey : InputEventWithModifiers
    {
        public Key Keycode { get; set; }
        public Key PhysicalKeycode { get; set; }
        public Key KeyLabel { get; set; }
        public long Unicode { get; set; }
        public bool Pressed { get; set; }
        public bool Echo { get; set; }
        public override bool IsPressed() => Pressed;
        public Key GetKeycodeWithModifiers() => Keycode;
        public override string ToString() => $"InputEventKey: keycode={Keycode}, pressed={Pressed}";
    }
    public class InputEventMouse : InputEventWithModifiers
    {
        public Vector2 Position { get; set; }
        public Vector2 GlobalPosition { get; set; }
        public long ButtonMask { get; set; }
    }
    public class InputEventMouseButton : InputEventMouse
    {
        public MouseButton ButtonIndex { get; set; }
        public bool Pressed { get; set; }
        public bool DoubleClick { get; set; }
        public float Factor { get; set; } = 1;
        public override bool IsPressed() => Pressed;
    }
    public class InputEventMouseMotion : InputEventMouse
    {
        public Vector2 Relative { get; set; }
        public Vector2 Velocity { get; set; }
    }
    public class InputEventScreenTouch : InputEvent
    {
        public int Index { get; set; }
        public Vector2 Position { get; set; }
        public bool Pressed { get; set; }
        public bool DoubleTap { get; set; }
        public override bool IsPressed() => Pressed;
    }
    public class InputEventScreenDrag : InputEvent
    {
        public int Index { get; set; }
        public Vector2 Position { get; set; }
        public Vector2 Relative { get; set; }
        public Vector2 Velocity { get; set; }
    }
    public class InputEventAction : InputEvent
    {
        public StringName Action { get; set; } = "";
        public bool Pressed { get; set; }
        public float Strength { get; set; } = 1;
        public override bool IsPressed() => Pressed;
    }
    public class InputEventJoypadButton : InputEvent
    {
        public JoyButton ButtonIndex { get; set; }
        public bool Pressed { get; set; }
        public override bool IsPressed() => Pressed;
    }

    public static class InputMap
    {
        private static readonly Dictionary<string, List<InputEvent>> Actions = new();
        static InputMap()
        {
            void Keys(string action, params Key[] keys) { AddAction(action); foreach (var k in keys) ActionAddEvent(action, new InputEventKey { Keycode = k }); }
            Keys("ui_accept", Key.Enter, Key.KpEnter, Key.Space);
            Keys("ui_select", Key.Space);
            Keys("ui_cancel", Key.Escape);
            Keys("ui_focus_next", Key.Tab);
            Keys("ui_left", Key.Left);
            Keys("ui_right", Key.Right);
            Keys("ui_up", Key.Up);
            Keys("ui_down", Key.Down);
            Keys("ui_page_up", Key.Pageup);
            Keys("ui_page_down", Key.Pagedown);
            Keys("ui_home", Key.Home);
            Keys("ui_end", Key.End);
        }
        public static bool HasAction(StringName action) => Actions.ContainsKey(action);
        public static void AddAction(StringName action, float deadzone = 0.5f) { if (!Actions.ContainsKey(action)) Actions[action] = new(); }
        public static void EraseAction(StringName action) => Actions.Remove(action);
        public static void ActionAddEvent(StringName action, InputEvent @event) { AddAction(action); Actions[action].Add(@event); }
        public static void ActionEraseEvents(StringName action) { if (Actions.TryGetValue(action, out var l)) l.Clear(); }
        public static Collections.Array<InputEvent> ActionGetEvents(StringName action) => new(Actions.TryGetValue(action, out var l) ? l : new List<InputEvent>());
        public static Collections.Array<StringName> GetActions() => new(Actions.Keys.Select(k => (StringName)k));
        internal static IEnumerable<string> ActionsOf(InputEvent e) => Actions.Where(a => a.Value.Any(x => Same(x, e))).Select(a => a.Key);
        internal static bool EventMatches(string action, InputEvent e) => e is InputEventAction ia ? ia.Action == action : Actions.TryGetValue(action, out var l) && l.Any(x => Same(x, e));
        private static bool Same(InputEvent mapped, InputEvent e) => (mapped, e) switch
        {
            (InputEventKey a, InputEventKey b) => (a.Keycode != Key.None && a.Keycode == b.Keycode) || (a.PhysicalKeycode != Key.None && a.PhysicalKeycode == (b.PhysicalKeycode != Key.None ? b.PhysicalKeycode : b.Keycode)),
            (InputEventMouseButton a, InputEventMouseButton b) => a.ButtonIndex == b.ButtonIndex,
            (InputEventJoypadButton a, InputEventJoypadButton b) => a.ButtonIndex == b.ButtonIndex,
            _ => false,
        };
    }

    public static class Input
    {
        public enum MouseModeEnum { Visible, Hidden, Captured, Confined, ConfinedHidden }
        private static readonly HashSet<Key> Keys = new();
        private static readonly HashSet<MouseButton> Buttons = new();
        private static readonly Dictionary<string, ulong> ActionPressedFrame = new();
        private static readonly Dictionary<string, ulong> ActionReleasedFrame = new();
        private static readonly HashSet<string> ActionsHeld = new();
        public static MouseModeEnum MouseMode { get; set; }
        public static Vector2 MousePosition { get; private set; }
        private static ulong Frame => SceneTree.Instance?.FrameCount ?? 0;

        /// <summary>Updates the pressed state from an event, as the engine does before dispatching it.</summary>
        internal static void Feed(InputEvent e)
        {
            switch (e)
            {
                case InputEventKey k when k.Pressed: Keys.Add(k.Keycode); break;
                case InputEventKey k: Keys.Remove(k.Keycode); break;
                case InputEventMouseButton b: if (b.Pressed) Buttons.Add(b.ButtonIndex); else Buttons.Remove(b.ButtonIndex); MousePosition = b.Position; break;
                case InputEventMouseMotion m: MousePosition = m.Position; break;
            }
            if (e is InputEventAction ia) SetAction(ia.Action, ia.Pressed);
            else foreach (var a in InputMap.ActionsOf(e)) SetAction(a, e.IsPressed());
        }
        private static void SetAction(string action, bool pressed)
        {
            // "Just" means the next frame to run, which is the one that sees the event.
            if (pressed) { if (ActionsHeld.Add(action)) ActionPressedFrame[action] = Frame + 1; }
            else if (ActionsHeld.Remove(action)) ActionReleasedFrame[action] = Frame + 1;
        }
        public static bool IsKeyPressed(Key key) => Keys.Contains(key);
        public static bool IsPhysicalKeyPressed(Key key) => Keys.Contains(key);
        public static bool IsMouseButtonPressed(MouseButton button) => Buttons.Contains(button);
        public static bool IsActionPressed(StringName action, bool exactMatch = false) => ActionsHeld.Contains(action);
        public static bool IsActionJustPressed(StringName action, bool exactMatch = false) => ActionsHeld.Contains(action) && ActionPressedFrame.TryGetValue(action, out var f) && f >= Frame;
        public static bool IsActionJustReleased(StringName action, bool exactMatch = false) => ActionReleasedFrame.TryGetValue(action, out var f) && f >= Frame;
        public static float GetActionStrength(StringName action, bool exactMatch = false) => ActionsHeld.Contains(action) ? 1f : 0f;
        public static float GetAxis(StringName negative, StringName positive) => GetActionStrength(positive) - GetActionStrength(negative);
        public static Vector2 GetVector(StringName negX, StringName posX, StringName negY, StringName posY, float deadzone = -1f)
            => new Vector2(GetAxis(negX, posX), GetAxis(negY, posY)).LimitLength(1f);
        public static void ActionPress(StringName action, float strength = 1f) => SetAction(action, true);
        public static void ActionRelease(StringName action) => SetAction(action, false);
        public static void ParseInputEvent(InputEvent e) => SceneTree.Instance?.PushInput(e);
        public static Vector2 GetLastMouseVelocity() => Vector2.Zero;
        public static void VibrateHandheld(int durationMs = 500, float amplitude = -1f) { }
    }
}
