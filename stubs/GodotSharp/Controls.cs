// A plain stand-in for the Godot engine's C# API: CanvasItem, Control and the UI controls, as plain
// objects holding their properties and raising their signals (nothing is drawn).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public enum HorizontalAlignment { Left, Center, Right, Fill }
    public enum VerticalAlignment { Top, Center, Bottom, Fill }
    public enum Side { Left, Top, Right, Bottom }

    public static class TextServer
    {
        public enum AutowrapMode { Off, Arbitrary, Word, WordSmart }
        public enum OverrunBehavior { NoTrimming, TrimChar, TrimWord, TrimEllipsis, TrimWordEllipsis }
    }

    public partial class CanvasItem : Node
    {
        public new class SignalName : Node.SignalName { public static readonly StringName VisibilityChanged = "visibility_changed", Draw = "draw"; }
        private bool _visible = true;
        public bool Visible { get => _visible; set { if (_visible == value) return; _visible = value; EmitSignal(SignalName.VisibilityChanged); } }
        public Color Modulate { get; set; } = Colors.White;
        public Color SelfModulate { get; set; } = Colors.White;
        public int ZIndex { get; set; }
        public bool TopLevel { get; set; }
        public Material Material { get; set; }
        public event Action VisibilityChanged { add => On(SignalName.VisibilityChanged, value); remove => Off(SignalName.VisibilityChanged, value); }
        public void Show() => Visible = true;
        public void Hide() => Visible = false;
        public bool IsVisibleInTree()
        {
            for (Node n = this; n != null; n = n.GetParent())
            {
                if (n is CanvasItem c && !c.Visible) return false;
                if (n is Control && n.GetParent() is TabContainer tabs && tabs.GetCurrentTabControl() != n) return false; // a tab not chosen
                if (n is CanvasLayer l && !l.Visible) return false;
                if (n is Window w && !w.Visible) return false;
            }
            return IsInsideTree();
        }
        public Rect2 GetViewportRect() => GetViewport()?.GetVisibleRect() ?? new Rect2(0, 0, 1152, 648);
        public void QueueRedraw() { }
        public Vector2 GetGlobalMousePosition() => Input.MousePosition;
        public Vector2 GetLocalMousePosition() => Input.MousePosition;
    }

    public partial class CanvasLayer : Node
    {
        public int Layer { get; set; } = 1;
        public bool Visible { get; set; } = true;
        public bool FollowViewportEnabled { get; set; }
        public void Show() => Visible = true;
        public void Hide() => Visible = false;
    }

    public partial class Control : CanvasItem
    {
        public enum LayoutPreset { TopLeft, TopRight, BottomLeft, BottomRight, CenterLeft, CenterTop, CenterRight, CenterBottom, Center, LeftWide, TopWide, RightWide, BottomWide, VcenterWide, HcenterWide, FullRect }
        public enum LayoutPresetMode { Minsize, KeepWidth, KeepHeight, KeepSize }
        [Flags] public enum SizeFlags { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }
        public enum MouseFilterEnum { Stop, Pass, Ignore }
        public enum FocusModeEnum { None, Click, All }
        public enum GrowDirection { Begin, End, Both }
        public enum LayoutDirectionEnum { Inherited, Locale, Ltr, Rtl }
        public enum CursorShape { Arrow, Ibeam, PointingHand }
        public new class SignalName : CanvasItem.SignalName { public static readonly StringName GuiInput = "gui_input", Resized = "resized", MouseEntered = "mouse_entered", MouseExited = "mouse_exited", FocusEntered = "focus_entered", FocusExited = "focus_exited"; }
        internal static Control FocusOwner;

        private readonly Dictionary<string, object> _themeOverrides = new();
        private Vector2 _size;
        public Vector2 Position { get; set; }
        public Vector2 Size { get => new(Math.Max(_size.X, CustomMinimumSize.X), Math.Max(_size.Y, CustomMinimumSize.Y)); set { _size = value; EmitSignal(SignalName.Resized); } }
        public Vector2 GlobalPosition
        {
            get { var p = Position; for (var n = GetParent(); n != null; n = n.GetParent()) if (n is Control c) p += c.Position; return p; }
            set { var parent = GlobalPosition - Position; Position = value - parent; }
        }
        public Vector2 CustomMinimumSize { get; set; }
        public Vector2 PivotOffset { get; set; }
        public Vector2 Scale { get; set; } = Vector2.One;
        public float Rotation { get; set; }
        public float AnchorLeft { get; set; }
        public float AnchorTop { get; set; }
        public float AnchorRight { get; set; }
        public float AnchorBottom { get; set; }
        public float OffsetLeft { get; set; }
        public float OffsetTop { get; set; }
        public float OffsetRight { get; set; }
        public float OffsetBottom { get; set; }
        public GrowDirection GrowHorizontal { get; set; }
        public GrowDirection GrowVertical { get; set; }
        public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
        public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
        public float SizeFlagsStretchRatio { get; set; } = 1;
        public MouseFilterEnum MouseFilter { get; set; }
        public FocusModeEnum FocusMode { get; set; }
        public LayoutDirectionEnum LayoutDirection { get; set; }
        public int LayoutMode { get; set; }
        public string TooltipText { get; set; } = "";
        public bool ClipContents { get; set; }
        public CursorShape MouseDefaultCursorShape { get; set; }
        public Theme Theme { get; set; }

        public event Action<InputEvent> GuiInput { add => On(SignalName.GuiInput, value); remove => Off(SignalName.GuiInput, value); }
        public event Action Resized { add => On(SignalName.Resized, value); remove => Off(SignalName.Resized, value); }
        public event Action MouseEntered { add => On(SignalName.MouseEntered, value); remove => Off(SignalName.MouseEntered, value); }
        public event Action MouseExited { add => On(SignalName.MouseExited, value); remove => Off(SignalName.MouseExited, value); }
        public event Action FocusEntered { add => On(SignalName.FocusEntered, value); remove => Off(SignalName.FocusEntered, value); }
        public event Action FocusExited { add => On(SignalName.FocusExited, value); remove => Off(SignalName.FocusExited, value); }

        public virtual void _GuiInput(InputEvent @event) { }
        public virtual Variant _GetDragData(Vector2 atPosition) => default;
        public virtual bool _CanDropData(Vector2 atPosition, Variant data) => false;
        public virtual void _DropData(Vector2 atPosition, Variant data) { }
        public virtual Vector2 _GetMinimumSize() => Vector2.Zero;
        public void SetDragPreview(Control control) { }
        public void ForceDrag(Variant data, Control preview) { }

        public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
        {
            (AnchorLeft, AnchorTop, AnchorRight, AnchorBottom) = preset switch
            {
                LayoutPreset.FullRect => (0f, 0f, 1f, 1f), LayoutPreset.TopWide => (0f, 0f, 1f, 0f), LayoutPreset.BottomWide => (0f, 1f, 1f, 1f),
                LayoutPreset.Center => (0.5f, 0.5f, 0.5f, 0.5f), LayoutPreset.TopRight => (1f, 0f, 1f, 0f), LayoutPreset.BottomLeft => (0f, 1f, 0f, 1f),
                LayoutPreset.BottomRight => (1f, 1f, 1f, 1f), LayoutPreset.LeftWide => (0f, 0f, 0f, 1f), LayoutPreset.RightWide => (1f, 0f, 1f, 1f),
                _ => (0f, 0f, 0f, 0f),
            };
        }
        public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0) => SetAnchorsPreset(preset);
        public void SetOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0) { }
        public Rect2 GetRect() => new(Position, Size);
        public Rect2 GetGlobalRect() => new(GlobalPosition, Size);
        public Vector2 GetCombinedMinimumSize() => CustomMinimumSize;
        public Vector2 GetMinimumSize() => CustomMinimumSize;
        public void GrabFocus() { FocusOwner = this; EmitSignal(SignalName.FocusEntered); }
        public void ReleaseFocus() { if (FocusOwner == this) FocusOwner = null; }
        public bool HasFocus() => FocusOwner == this;
        public void AcceptEvent() => GetViewport()?.SetInputAsHandled();
        public void ResetSize() => _size = Vector2.Zero;

        public void AddThemeColorOverride(StringName name, Color color) => _themeOverrides["color/" + name] = color;
        public void AddThemeConstantOverride(StringName name, int constant) => _themeOverrides["constant/" + name] = constant;
        public void AddThemeFontSizeOverride(StringName name, int fontSize) => _themeOverrides["font_size/" + name] = fontSize;
        public void AddThemeFontOverride(StringName name, Font font) => _themeOverrides["font/" + name] = font;
        public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => _themeOverrides["stylebox/" + name] = stylebox;
        public void AddThemeIconOverride(StringName name, Texture2D texture) => _themeOverrides["icon/" + name] = texture;
        public void RemoveThemeStyleboxOverride(StringName name) => _themeOverrides.Remove("stylebox/" + name);
        public void RemoveThemeColorOverride(StringName name) => _themeOverrides.Remove("color/" + name);
        public Color GetThemeColor(StringName name, StringName themeType = null) => _themeOverrides.TryGetValue("color/" + name, out var c) ? (Color)c : Colors.White;
        public StyleBox GetThemeStylebox(StringName name, StringName themeType = null) => _themeOverrides.TryGetValue("stylebox/" + name, out var s) ? (StyleBox)s : new StyleBoxFlat();
        public int GetThemeFontSize(StringName name, StringName themeType = null) => _themeOverrides.TryGetValue("font_size/" + name, out var s) ? (int)s : 16;
        public bool HasThemeStyleboxOverride(StringName name) => _themeOverrides.ContainsKey("stylebox/" + name);
    }

    public partial class Container : Control
    {
        public void QueueSort() { }
    }
    public partial class BoxContainer : Container { public enum AlignmentMode { Begin, Center, End } public AlignmentMode Alignment { get; set; } public bool Vertical { get; set; } }
    public partial class VBoxContainer : BoxContainer { }
    public partial class HBoxContainer : BoxContainer { }
    public partial class GridContainer : Container { public int Columns { get; set; } = 1; }
    public partial class MarginContainer : Container { }
    public partial class CenterContainer : Container { }
    public partial class PanelContainer : Container { }
    public partial class AspectRatioContainer : Container { }
    public partial class FlowContainer : Container { }
    public partial class HFlowContainer : FlowContainer { }
    public partial class VFlowContainer : FlowContainer { }
    public partial class Panel : Control { }
    public partial class Separator : Control { }
    public partial class HSeparator : Separator { }
    public partial class VSeparator : Separator { }
    public partial class ReferenceRect : Control { }

    public partial class ScrollContainer : Container
    {
        public enum ScrollMode { Disabled, Auto, ShowAlways, ShowNever }
        public int ScrollVertical { get; set; }
        public int ScrollHorizontal { get; set; }
        public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
        public ScrollMode VerticalScrollMode { get; set; } = ScrollMode.Auto;
        public bool FollowFocus { get; set; }
        private readonly VScrollBar _v = new();
        private readonly HScrollBar _h = new();
        public VScrollBar GetVScrollBar() => _v;
        public HScrollBar GetHScrollBar() => _h;
        public void EnsureControlVisible(Control control) { }
    }

    public partial class TabContainer : Container
    {
        public new class SignalName : Container.SignalName { public static readonly StringName TabChanged = "tab_changed", TabSelected = "tab_selected"; }
        private int _current;
        public int CurrentTab
        {
            get => _current;
            set
            {
                _current = value;
                var tabs = GetChildren().OfType<Control>().ToList();
                for (int i = 0; i < tabs.Count; i++) tabs[i].Visible = i == value;
                EmitSignal(SignalName.TabChanged, value);
            }
        }
        public bool TabsVisible { get; set; } = true;
        public event Action<long> TabChanged { add => On(SignalName.TabChanged, value); remove => Off(SignalName.TabChanged, value); }
        public int GetTabCount() => GetChildren().OfType<Control>().Count();
        public void SetTabTitle(int tabIdx, string title) { var c = GetTabControl(tabIdx); if (c != null) c.SetMeta("__tab_title", title); }
        public string GetTabTitle(int tabIdx) { var c = GetTabControl(tabIdx); return c == null ? "" : c.HasMeta("__tab_title") ? c.GetMeta("__tab_title").AsString() : (string)c.Name; }
        public Control GetTabControl(int tabIdx) => GetChildren().OfType<Control>().ElementAtOrDefault(tabIdx);
        public Control GetCurrentTabControl() => GetTabControl(_current);
    }

    public partial class ColorRect : Control { public Color Color { get; set; } = Colors.White; }

    public partial class TextureRect : Control
    {
        public enum StretchModeEnum { Scale, Tile, Keep, KeepCentered, KeepAspect, KeepAspectCentered, KeepAspectCovered }
        public enum ExpandModeEnum { KeepSize, IgnoreSize, FitWidth, FitWidthProportional, FitHeight, FitHeightProportional }
        public Texture2D Texture { get; set; }
        public StretchModeEnum StretchMode { get; set; }
        public ExpandModeEnum ExpandMode { get; set; }
        public bool FlipH { get; set; }
        public bool FlipV { get; set; }
    }

    public partial class NinePatchRect : Control { public Texture2D Texture { get; set; } }

    public partial class Label : Control
    {
        public string Text { get; set; } = "";
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public TextServer.AutowrapMode AutowrapMode { get; set; }
        public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
        public bool ClipText { get; set; }
        public bool Uppercase { get; set; }
        public int VisibleCharacters { get; set; } = -1;
        public LabelSettings LabelSettings { get; set; }
        public int GetLineCount() => Text.Split('\n').Length;
    }

    public partial class RichTextLabel : Control
    {
        private string _text = "";
        public string Text { get => _text; set => _text = value ?? ""; }
        public bool BbcodeEnabled { get; set; }
        public bool ScrollFollowing { get; set; }
        public bool FitContent { get; set; }
        public bool SelectionEnabled { get; set; }
        public TextServer.AutowrapMode AutowrapMode { get; set; }
        public void AppendText(string bbcode) => _text += bbcode;
        public void AddText(string text) => _text += text;
        public void Clear() => _text = "";
        public void Newline() => _text += "\n";
        public string GetParsedText() => System.Text.RegularExpressions.Regex.Replace(_text, @"\[/?[a-z_]+[^\]]*\]", "");
        public void ScrollToLine(int line) { }
        public int GetLineCount() => _text.Split('\n').Length;
    }

    public partial class BaseButton : Control
    {
        public enum ActionModeEnum { ButtonPress, ButtonRelease }
        public new class SignalName : Control.SignalName
        {
            public static readonly StringName Pressed = "pressed", Toggled = "toggled", ButtonDown = "button_down", ButtonUp = "button_up";
        }
        private bool _pressed;
        public bool Disabled { get; set; }
        public bool ToggleMode { get; set; }
        public ButtonGroup ButtonGroup { get; set; }
        public ActionModeEnum ActionMode { get; set; }
        public bool KeepPressedOutside { get; set; }
        public bool ButtonPressed
        {
            get => _pressed;
            set { if (_pressed == value) return; _pressed = value; if (ToggleMode) { EmitSignal(SignalName.Toggled, value); _Toggled(value); } }
        }
        public event Action Pressed { add => On(SignalName.Pressed, value); remove => Off(SignalName.Pressed, value); }
        /// <summary>A button the stand-in made whose toggled signal is wanted is a toggle button, as its scene had it.</summary>
        public event Action<bool> Toggled { add { if (_madeByStandIn) ToggleMode = true; On(SignalName.Toggled, value); } remove => Off(SignalName.Toggled, value); }
        public event Action ButtonDown { add => On(SignalName.ButtonDown, value); remove => Off(SignalName.ButtonDown, value); }
        public event Action ButtonUp { add => On(SignalName.ButtonUp, value); remove => Off(SignalName.ButtonUp, value); }
        public virtual void _Pressed() { }
        public virtual void _Toggled(bool toggledOn) { }
        public void SetPressedNoSignal(bool pressed) => _pressed = pressed;
        public bool IsHovered() => false;

        /// <summary>A click as a user makes it: down, up, then pressed (and toggled for a toggle button).</summary>
        public void Click()
        {
            if (Disabled) return;
            EmitSignal(SignalName.ButtonDown);
            if (ToggleMode) ButtonPressed = !ButtonPressed;
            EmitSignal(SignalName.ButtonUp);
            _Pressed();
            EmitSignal(SignalName.Pressed);
        }
    }

    public partial class ButtonGroup : Resource { }

    public partial class Button : BaseButton
    {
        public string Text { get; set; } = "";
        public Texture2D Icon { get; set; }
        public bool Flat { get; set; }
        public bool ClipText { get; set; }
        public bool ExpandIcon { get; set; }
        public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;
        public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
        public TextServer.AutowrapMode AutowrapMode { get; set; }
    }
    public partial class CheckBox : Button { public CheckBox() { ToggleMode = true; } }
    public partial class CheckButton : Button { public CheckButton() { ToggleMode = true; } }
    public partial class LinkButton : BaseButton { public string Text { get; set; } = ""; public string Uri { get; set; } = ""; }
    public partial class TextureButton : BaseButton
    {
        public Texture2D TextureNormal { get; set; }
        public Texture2D TexturePressed { get; set; }
        public Texture2D TextureHover { get; set; }
        public bool IgnoreTextureSize { get; set; }
    }

    public partial class MenuButton : Button
    {
        private readonly PopupMenu _popup = new();
        public PopupMenu GetPopup() => _popup;
    }

    public partial class OptionButton : Button
    {
        public new class SignalName : Button.SignalName { public static readonly StringName ItemSelected = "item_selected"; }
        private readonly List<(string text, int id, Variant meta, bool disabled)> _items = new();
        private int _selected = -1;
        public int Selected { get => _selected; set => Select(value); }
        public int ItemCount => _items.Count;
        public event Action<long> ItemSelected { add => On(SignalName.ItemSelected, value); remove => Off(SignalName.ItemSelected, value); }
        public void AddItem(string label, int id = -1)
        {
            _items.Add((label, id < 0 ? _items.Count : id, default, false));
            if (_selected < 0) Select(0);
        }
        public void AddSeparator(string text = "") => _items.Add((text, -1, default, true));
        public void Clear() { _items.Clear(); _selected = -1; Text = ""; }
        public void Select(int idx) { _selected = idx; Text = idx >= 0 && idx < _items.Count ? _items[idx].text : ""; }
        public string GetItemText(int idx) => _items[idx].text;
        public void SetItemText(int idx, string text) { _items[idx] = (text, _items[idx].id, _items[idx].meta, _items[idx].disabled); if (idx == _selected) Text = text; }
        public int GetItemId(int idx) => _items[idx].id;
        public int GetItemIndex(int id) => _items.FindIndex(i => i.id == id);
        public int GetSelectedId() => _selected >= 0 && _selected < _items.Count ? _items[_selected].id : -1;
        public void SetItemMetadata(int idx, Variant metadata) => _items[idx] = (_items[idx].text, _items[idx].id, metadata, _items[idx].disabled);
        public Variant GetItemMetadata(int idx) => _items[idx].meta;
        public Variant GetSelectedMetadata() => _selected >= 0 && _selected < _items.Count ? _items[_selected].meta : default;
        public void SetItemDisabled(int idx, bool disabled) => _items[idx] = (_items[idx].text, _items[idx].id, _items[idx].meta, disabled);
        public void RemoveItem(int idx) { _items.RemoveAt(idx); if (_selected >= _items.Count) Select(_items.Count - 1); }
        /// <summary>A user's choice of an item: selects it and raises item_selected.</summary>
        public void Choose(int idx) { Select(idx); EmitSignal(SignalName.ItemSelected, idx); }
    }

    public partial class ItemList : Control
    {
        public new class SignalName : Control.SignalName { public static readonly StringName ItemSelected = "item_selected", ItemActivated = "item_activated"; }
        private readonly List<(string text, Variant meta)> _items = new();
        private int _selected = -1;
        public int ItemCount => _items.Count;
        public event Action<long> ItemSelected { add => On(SignalName.ItemSelected, value); remove => Off(SignalName.ItemSelected, value); }
        public event Action<long> ItemActivated { add => On(SignalName.ItemActivated, value); remove => Off(SignalName.ItemActivated, value); }
        public int AddItem(string text, Texture2D icon = null, bool selectable = true) { _items.Add((text, default)); return _items.Count - 1; }
        public void Clear() { _items.Clear(); _selected = -1; }
        public string GetItemText(int idx) => _items[idx].text;
        public void SetItemMetadata(int idx, Variant metadata) => _items[idx] = (_items[idx].text, metadata);
        public Variant GetItemMetadata(int idx) => _items[idx].meta;
        public void Select(int idx, bool single = true) => _selected = idx;
        public int[] GetSelectedItems() => _selected >= 0 ? new[] { _selected } : Array.Empty<int>();
        public bool IsAnythingSelected() => _selected >= 0;
        public void DeselectAll() => _selected = -1;
        public void RemoveItem(int idx) => _items.RemoveAt(idx);
        public void Choose(int idx) { Select(idx); EmitSignal(SignalName.ItemSelected, idx); }
    }

    public partial class LineEdit : Control
    {
        public new class SignalName : Control.SignalName { public static readonly StringName TextChanged = "text_changed", TextSubmitted = "text_submitted"; }
        private string _text = "";
        public string Text { get => _text; set => _text = value ?? ""; }
        public string PlaceholderText { get; set; } = "";
        public bool Editable { get; set; } = true;
        public bool Secret { get; set; }
        public int MaxLength { get; set; }
        public int CaretColumn { get; set; }
        public HorizontalAlignment Alignment { get; set; }
        public bool ClearButtonEnabled { get; set; }
        public event Action<string> TextChanged { add => On(SignalName.TextChanged, value); remove => Off(SignalName.TextChanged, value); }
        public event Action<string> TextSubmitted { add => On(SignalName.TextSubmitted, value); remove => Off(SignalName.TextSubmitted, value); }
        public void Clear() => _text = "";
        public void SelectAll() { }
        public void Edit() => GrabFocus();
        /// <summary>Typing: the text is replaced and text_changed raised.</summary>
        public void Type(string text) { _text = text; EmitSignal(SignalName.TextChanged, text); }
        public void Submit() => EmitSignal(SignalName.TextSubmitted, _text);
    }

    public partial class TextEdit : Control
    {
        public enum LineWrappingModeEnum { None, Boundary }
        public new class SignalName : Control.SignalName { public static readonly StringName TextChanged = "text_changed"; }
        private string _text = "";
        public string Text { get => _text; set => _text = value ?? ""; }
        public string PlaceholderText { get; set; } = "";
        public bool Editable { get; set; } = true;
        public LineWrappingModeEnum WrapMode { get; set; }
        public bool ScrollFitContentHeight { get; set; }
        public event Action TextChanged { add => On(SignalName.TextChanged, value); remove => Off(SignalName.TextChanged, value); }
        public void Clear() => _text = "";
        public int GetLineCount() => _text.Split('\n').Length;
        public void Type(string text) { _text = text; EmitSignal(SignalName.TextChanged); }
    }

    public partial class Range : Control
    {
        public new class SignalName : Control.SignalName { public static readonly StringName ValueChanged = "value_changed", Changed = "changed"; }
        private double _value;
        public double MinValue { get; set; }
        public double MaxValue { get; set; } = 100;
        public double Step { get; set; } = 1;
        public double Page { get; set; }
        public bool Rounded { get; set; }
        public bool AllowGreater { get; set; }
        public bool AllowLesser { get; set; }
        public bool ExpEdit { get; set; }
        public double Value
        {
            get => _value;
            set
            {
                double v = value;
                if (Step > 0) v = Math.Round((v - MinValue) / Step) * Step + MinValue;
                if (Rounded) v = Math.Round(v);
                if (!AllowGreater && v > MaxValue) v = MaxValue;
                if (!AllowLesser && v < MinValue) v = MinValue;
                if (v == _value) return;
                _value = v;
                EmitSignal(SignalName.ValueChanged, v);
            }
        }
        public double Ratio { get => MaxValue == MinValue ? 0 : (Value - MinValue) / (MaxValue - MinValue); set => Value = MinValue + value * (MaxValue - MinValue); }
        public event Action<double> ValueChanged { add => On(SignalName.ValueChanged, value); remove => Off(SignalName.ValueChanged, value); }
        public void SetValueNoSignal(double value) => _value = value;
    }
    public partial class ProgressBar : Range { public ProgressBar() { Step = 0.01; } public bool ShowPercentage { get; set; } = true; }
    public partial class TextureProgressBar : Range { }
    public partial class Slider : Range { public bool Editable { get; set; } = true; public bool Scrollable { get; set; } = true; public int TickCount { get; set; } }
    public partial class HSlider : Slider { }
    public partial class VSlider : Slider { }
    public partial class ScrollBar : Range { }
    public partial class VScrollBar : ScrollBar { }
    public partial class HScrollBar : ScrollBar { }
    public partial class SpinBox : Range
    {
        public string Prefix { get; set; } = "";
        public string Suffix { get; set; } = "";
        public bool Editable { get; set; } = true;
        private readonly LineEdit _line = new();
        public LineEdit GetLineEdit() => _line;
    }

    public partial class PopupMenu : Popup
    {
        public new class SignalName : Window.SignalName { public static readonly StringName IdPressed = "id_pressed", IndexPressed = "index_pressed"; }
        private readonly List<(string text, int id, bool separator, bool checkable, bool check)> _items = new();
        public int ItemCount => _items.Count;
        public event Action<long> IdPressed { add => On(SignalName.IdPressed, value); remove => Off(SignalName.IdPressed, value); }
        public event Action<long> IndexPressed { add => On(SignalName.IndexPressed, value); remove => Off(SignalName.IndexPressed, value); }
        public void AddItem(string label, int id = -1, Key accel = Key.None) => _items.Add((label, id < 0 ? _items.Count : id, false, false, false));
        public void AddCheckItem(string label, int id = -1, Key accel = Key.None) => _items.Add((label, id < 0 ? _items.Count : id, false, true, false));
        public void AddSeparator(string label = "", int id = -1) => _items.Add((label, id, true, false, false));
        public void Clear(bool freeSubmenus = false) => _items.Clear();
        public string GetItemText(int idx) => _items[idx].text;
        public int GetItemId(int idx) => _items[idx].id;
        public int GetItemIndex(int id) => _items.FindIndex(i => i.id == id);
        public bool IsItemSeparator(int idx) => _items[idx].separator;
        public void SetItemChecked(int idx, bool check) => _items[idx] = (_items[idx].text, _items[idx].id, _items[idx].separator, _items[idx].checkable, check);
        public bool IsItemChecked(int idx) => _items[idx].check;
        /// <summary>A user's choice of the item at this index: raises id_pressed and index_pressed and hides the menu.</summary>
        public void Choose(int idx)
        {
            if (idx < 0 || idx >= _items.Count || _items[idx].separator) return;
            Hide();
            EmitSignal(SignalName.IdPressed, _items[idx].id);
            EmitSignal(SignalName.IndexPressed, idx);
        }
    }

    public partial class Popup : Window { public Popup() { Visible = false; } }
    public partial class PopupPanel : Popup { }

    public partial class AcceptDialog : Window
    {
        public new class SignalName : Window.SignalName { public static readonly StringName Confirmed = "confirmed", Canceled = "canceled", CustomAction = "custom_action"; }
        private readonly Button _ok = new() { Text = "OK" };
        private readonly Button _cancel = new() { Text = "Cancel" };
        private readonly Label _label = new();
        public AcceptDialog()
        {
            Visible = false;
            _ok.Name = "OkButton"; _cancel.Name = "CancelButton"; _label.Name = "Label";
            AddChild(_label); AddChild(_ok);
            _ok.Pressed += () => { Hide(); EmitSignal(SignalName.Confirmed); };
        }
        public string DialogText { get => _label.Text; set => _label.Text = value; }
        public string OkButtonText { get => _ok.Text; set => _ok.Text = value; }
        public bool DialogHideOnOk { get; set; } = true;
        public bool DialogAutowrap { get; set; }
        public event Action Confirmed { add => On(SignalName.Confirmed, value); remove => Off(SignalName.Confirmed, value); }
        public event Action Canceled { add => On(SignalName.Canceled, value); remove => Off(SignalName.Canceled, value); }
        public Button GetOkButton() => _ok;
        public Label GetLabel() => _label;
        protected Button CancelButton => _cancel;
        public Button AddCancelButton(string name) { var b = new Button { Text = name }; AddChild(b); b.Pressed += () => { Hide(); EmitSignal(SignalName.Canceled); }; return b; }
        public Button AddButton(string text, bool right = false, string action = "") { var b = new Button { Text = text }; AddChild(b); b.Pressed += () => EmitSignal(SignalName.CustomAction, action); return b; }
    }
    public partial class ConfirmationDialog : AcceptDialog
    {
        public ConfirmationDialog()
        {
            AddChild(CancelButton);
            CancelButton.Pressed += () => { Hide(); EmitSignal(SignalName.Canceled); };
        }
        public string CancelButtonText { get => CancelButton.Text; set => CancelButton.Text = value; }
        public Button GetCancelButton() => CancelButton;
    }

    public partial class SubViewportContainer : Container { public bool Stretch { get; set; } public int StretchShrink { get; set; } = 1; }

    public partial class Tree : Control
    {
        public new class SignalName : Control.SignalName { public static readonly StringName ItemSelected = "item_selected"; }
        private TreeItem _root;
        public int Columns { get; set; } = 1;
        public bool HideRoot { get; set; }
        public bool ColumnTitlesVisible { get; private set; }
        private readonly Dictionary<int, string> _titles = new();
        public TreeItem CreateItem(TreeItem parent = null, int index = -1)
        {
            var item = new TreeItem(this, parent ?? _root);
            if (parent == null && _root == null) _root = item;
            else (parent ?? _root).AddChild(item, index);
            return item;
        }
        public TreeItem GetRoot() => _root;
        public void Clear() => _root = null;
        public void SetColumnTitle(int column, string title) => _titles[column] = title;
        public void SetColumnTitlesVisible(bool visible) => ColumnTitlesVisible = visible;
        public void SetColumnExpand(int column, bool expand) { }
        public void SetColumnCustomMinimumWidth(int column, int minWidth) { }
    }

    public partial class TreeItem : GodotObject
    {
        private readonly List<TreeItem> _children = new();
        private readonly Dictionary<int, string> _text = new();
        private readonly Tree _tree;
        private TreeItem _parent;
        internal TreeItem(Tree tree, TreeItem parent) { _tree = tree; _parent = parent; }
        internal void AddChild(TreeItem item, int index) { item._parent = this; if (index < 0 || index > _children.Count) _children.Add(item); else _children.Insert(index, item); }
        public void SetText(int column, string text) => _text[column] = text;
        public string GetText(int column) => _text.TryGetValue(column, out var t) ? t : "";
        public void SetCustomColor(int column, Color color) { }
        public void SetSelectable(int column, bool selectable) { }
        public void SetMetadata(int column, Variant meta) => SetMeta("__col" + column, meta);
        public Variant GetMetadata(int column) => GetMeta("__col" + column);
        public bool Collapsed { get; set; }
        public Collections.Array<TreeItem> GetChildren() => new(_children.ToList());
        public int GetChildCount() => _children.Count;
        public TreeItem GetParent() => _parent;
        public TreeItem GetFirstChild() => _children.FirstOrDefault();
        public void RemoveChild(TreeItem child) => _children.Remove(child);
        public override void Free() { _parent?._children.Remove(this); base.Free(); }
    }

    public partial class StyleBox : Resource
    {
        public float ContentMarginLeft { get; set; } = -1;
        public float ContentMarginRight { get; set; } = -1;
        public float ContentMarginTop { get; set; } = -1;
        public float ContentMarginBottom { get; set; } = -1;
        public void SetContentMarginAll(float offset) { ContentMarginLeft = ContentMarginRight = ContentMarginTop = ContentMarginBottom = offset; }
    }
    public partial class StyleBoxEmpty : StyleBox { }
    public partial class StyleBoxFlat : StyleBox
    {
        public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);
        public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f);
        public int BorderWidthLeft { get; set; }
        public int BorderWidthRight { get; set; }
        public int BorderWidthTop { get; set; }
        public int BorderWidthBottom { get; set; }
        public int CornerRadiusTopLeft { get; set; }
        public int CornerRadiusTopRight { get; set; }
        public int CornerRadiusBottomLeft { get; set; }
        public int CornerRadiusBottomRight { get; set; }
        public Color ShadowColor { get; set; }
        public int ShadowSize { get; set; }
        public Vector2 ShadowOffset { get; set; }
        public bool AntiAliasing { get; set; } = true;
        public bool DrawCenter { get; set; } = true;
        public void SetCornerRadiusAll(int radius) { CornerRadiusTopLeft = CornerRadiusTopRight = CornerRadiusBottomLeft = CornerRadiusBottomRight = radius; }
        public void SetBorderWidthAll(int width) { BorderWidthLeft = BorderWidthRight = BorderWidthTop = BorderWidthBottom = width; }
        public void SetExpandMarginAll(float size) { }
    }
    public partial class Theme : Resource { }
    public partial class Font : Resource { }
    public partial class FontFile : Font { }
    public partial class SystemFont : Font { }
    public partial class LabelSettings : Resource { public int FontSize { get; set; } = 16; public Color FontColor { get; set; } = Colors.White; public int OutlineSize { get; set; } public Color OutlineColor { get; set; } }
}
