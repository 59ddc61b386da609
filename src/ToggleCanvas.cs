using Godot;

public partial class ToggleCanvas : CanvasLayer
{
    private TextureRect _background;
    private ColorRect _fadeOverlay;

    public override void _Ready()
    {
        SetProcess(true);

        // Modifier la taille du fond noir pour qu'il prenne la totalité de l'écran
        _background = new TextureRect
        {
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
            SizeFlagsHorizontal = Control.SizeFlags.Expand,
            SizeFlagsVertical = Control.SizeFlags.Expand,
            AnchorTop = 0,
            AnchorBottom = 1,
            AnchorLeft = 0,
            AnchorRight = 1,
            Size = GetViewport().GetVisibleRect().Size
        };

        // Ajouter l'image en fond
        var backgroundTexture = GD.Load<Texture2D>("res://assets/biofoundry_FINAL_FADE.png");
        if (backgroundTexture != null)
        {
            _background.Texture = backgroundTexture;
        }
        else
        {
            GD.PrintErr("Failed to load background image!");
        }

        // Ajouter un voile noir transparent avec occlusion transparente
        _fadeOverlay = new ColorRect
        {
            Color = new Color(0, 0, 0, 0.4f), // Noir avec 40% d'opacité
            SizeFlagsHorizontal = Control.SizeFlags.Fill,
            SizeFlagsVertical = Control.SizeFlags.Fill,
            AnchorTop = 0,
            AnchorBottom = 1,
            AnchorLeft = 0,
            AnchorRight = 1,
            Size = GetViewport().GetVisibleRect().Size
        };
        
        AddChild(_background);
        // Index 0 draws first, so the image sits behind every other child of this layer; the veil
        // at index 1 darkens only the image and anything added later stays above it.
        MoveChild(_background, 0); // Le fond doit être derrière tout

        AddChild(_fadeOverlay);
        MoveChild(_fadeOverlay, 1); // Le voile doit être au-dessus du fond mais pas l'UI
    }

    /// <summary>
    /// Anchors alone do not keep the explicit Size in step with window resizes, so both rects are
    /// re-sized to the visible rect every frame; removing this leaves them at the size captured in
    /// _Ready.
    /// </summary>
    public override void _Process(double delta)
    {
        Vector2 screenSize = GetViewport().GetVisibleRect().Size;
        _background.Size = screenSize;
        _fadeOverlay.Size = screenSize;
    }

    public override void _Input(InputEvent @event)
    {
        // Key repeat also reports Pressed, so holding Escape can toggle more than once.
        if (@event is InputEventKey eventKey && eventKey.Pressed && eventKey.Keycode == Key.Escape)
        {
            Visible = !Visible;
            // Mouse mode follows visibility: a shown layer frees the cursor, a hidden one captures
            // it for play. Every press of Escape flips both.
            Input.MouseMode = Visible ? Input.MouseModeEnum.Visible : Input.MouseModeEnum.Captured;
        }
    }
}
