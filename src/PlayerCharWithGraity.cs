/*
 * Moves and turns a physics-driven player body, with control only on the peer whose unique ID
 * matches the synchronizer's authority, which _Ready sets from the node's name. Each physics step
 * builds a horizontal velocity from the touch joystick or, failing that, the WASD keys, then hands
 * the position to the synchronizer. Mouse motion and touch turning share one yaw value kept in
 * degrees.
 */
using Godot;

public partial class PlayerCharWithGraity : RigidBody3D
{
    [Export] private float Speed = 10.0f;
    [Export] private float MouseSensitivity = 0.2f;
    [Export] private float TouchTurnSensitivity = 2.0f;

    private Camera3D _camera;
    private float _pitch = 0.0f;
    private float _yaw = 0.0f;

    private CustomMultiplayerSynchronizer _synchronizer;
    private MobileTouchUI _mobileTouchUI;

    public override void _Ready()
    {
        _camera = GetNode<Camera3D>("Camera3D");
        _synchronizer = GetNode<CustomMultiplayerSynchronizer>("MultiplayerSynchronizer");

        // Try to find the mobile touch UI
        var root = GetTree().Root;
        // GetNodeOrNull returns null when the scene has no node at this path, and every later
        // touch check tests for null, so the player falls back to keyboard and mouse alone.
        _mobileTouchUI = root.GetNodeOrNull<MobileTouchUI>("Home/UI/MobileTouchUI");
        if (_mobileTouchUI != null)
        {
            GD.Print("[PlayerCharWithGraity] Mobile touch UI found and connected!");
        }

        // The node name must be a plain integer peer ID; int.Parse throws otherwise, before the
        // cameras are set up.
        int playerId = int.Parse(Name);
        _synchronizer.Call("set_multiplayer_authority", playerId);

        // Only the controlling peer's camera becomes current and captures the mouse, so each
        // window views the world from its own player.
        if (IsLocalPlayer())
        {
            GD.Print($"[Local Player] Activating camera for Player {Name}");
            _camera.Current = true;
            Input.MouseMode = Input.MouseModeEnum.Captured;
        }
        else
        {
            GD.Print($"[Remote Player] Deactivating camera for Player {Name}");
            _camera.Current = false;
        }
    }

    public override void _PhysicsProcess(double delta)
    {
        if (IsLocalPlayer())
        {
            Vector3 direction = Vector3.Zero;

            Vector3 forward = -_camera.GlobalTransform.Basis.Z.Normalized();
            Vector3 right = _camera.GlobalTransform.Basis.X.Normalized();

            // Check for touch input first
            bool hasTouchInput = false;
            if (_mobileTouchUI != null)
            {
                Vector2 touchMovement = _mobileTouchUI.GetMovementInput();
                // A 0.01 dead zone: any touch movement above it wins for this step, and the
                // keyboard is ignored.
                if (touchMovement.Length() > 0.01f)
                {
                    direction += forward * touchMovement.Y;
                    direction += right * touchMovement.X;
                    hasTouchInput = true;
                }
            }

            // Process keyboard input if no touch input
            if (!hasTouchInput)
            {
                if (Input.IsKeyPressed(Key.W)) direction += forward;
                if (Input.IsKeyPressed(Key.S)) direction -= forward;
                if (Input.IsKeyPressed(Key.A)) direction -= right;
                if (Input.IsKeyPressed(Key.D)) direction += right;
            }

            // Normalizing keeps diagonals from being faster: W plus D gives a vector of length
            // about 1.41, which is scaled back to Speed, 10. The length check avoids normalizing a
            // zero vector.
            if (direction.Length() > 0)
                direction = direction.Normalized() * Speed;

            // Only X and Z are replaced, so the vertical velocity from gravity and collisions
            // stays with the physics engine.
            var velocity = LinearVelocity;
            velocity.X = direction.X;
            velocity.Z = direction.Z;
            LinearVelocity = velocity;

            // Handle touch turning
            if (_mobileTouchUI != null)
            {
                float touchTurning = _mobileTouchUI.GetTurningInput();
                if (Mathf.Abs(touchTurning) > 0.01f)
                {
                    // Touch turning adds to the same _yaw as mouse motion, in degrees, so both
                    // inputs stay in step; pitch is left unchanged here.
                    _yaw -= touchTurning * TouchTurnSensitivity;
                    
                    // Apply to player rotation (Y-axis only)
                    Rotation = new Vector3(0, _yaw * Mathf.Pi / 180.0f, 0);
                }
            }

            _synchronizer.position = GlobalPosition;
        }
    }

    public override void _Input(InputEvent @event)
    {
        if (IsLocalPlayer())
        {
            if (@event is InputEventMouseMotion mouseEvent)
            {
                _yaw -= mouseEvent.Relative.X * MouseSensitivity;
                _pitch -= mouseEvent.Relative.Y * MouseSensitivity;
                // Clamping to ±89 degrees stops the camera from flipping past straight up or down.
                _pitch = Mathf.Clamp(_pitch, -89.0f, 89.0f);

                // Yaw turns the whole body while pitch tilts only the child camera, so the body
                // stays upright; both values are converted from degrees to radians.
                Rotation = new Vector3(0, _yaw * Mathf.Pi / 180.0f, 0);
                _camera.Rotation = new Vector3(_pitch * Mathf.Pi / 180.0f, 0, 0);
            }

            if (@event is InputEventKey keyEvent && keyEvent.Pressed)
            {
                if (keyEvent.Keycode == Key.Escape)
                {
                    // Escape toggles between a captured and a visible cursor, so the player can
                    // free the mouse.
                    Input.MouseMode = Input.MouseMode == Input.MouseModeEnum.Visible 
                        ? Input.MouseModeEnum.Captured 
                        : Input.MouseModeEnum.Visible;
                }
            }
        }
    }

    private bool IsLocalPlayer()
    {
        // True only on the peer whose ID equals the authority that _Ready gave the synchronizer.
        return Multiplayer.GetUniqueId() == _synchronizer.GetMultiplayerAuthority();
    }
}
