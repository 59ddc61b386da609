/*
 * Drives a networked 3D player that reacts to input only on the peer holding authority over its
 * synchronizer, which is chosen from the node's name in _Ready. _Input turns mouse motion into yaw
 * and pitch, records touch positions and count, and handles scaling and cube-spawning keys.
 * _PhysicsProcess reads those touch fields together with WASD keys to move the node, then copies
 * the new position into the synchronizer. Initialize must supply the cube server before Space is
 * pressed on a server peer.
 */
using System;
using Godot;

public partial class PlayerCharacter : MeshInstance3D
{
    /// <summary>
    /// Speed is in units per second; it scales both the keyboard step and the pinch offset.
    /// </summary>
    [Export] private float Speed = 100f;
    /// <summary>
    /// Degrees of turn per pixel of mouse motion; for example, moving 10 pixels right lowers _yaw
    /// by 2 degrees.
    /// </summary>
    [Export] private float MouseSensitivity = 0.2f;

    // Local touch positions used for two-finger movement.
    private Vector2 _touchPosition1 = Vector2.Zero;
    private Vector2 _touchPosition2 = Vector2.Zero;
    /// <summary>
    /// The previous positions hold each finger's position at the last physics step, so each step
    /// moves the player only by that step's drag.
    /// </summary>
    private Vector2 _previousTouchPosition1 = Vector2.Zero;
    private Vector2 _previousTouchPosition2 = Vector2.Zero;
    private bool _isPinching = false;
    /// <summary>
    /// The count goes up on every press and down on every release, whatever the finger index, so a
    /// third finger also counts.
    /// </summary>
    private int _touchCount = 0;

    private Camera3D _camera;
    private CustomMultiplayerSynchronizer _synchronizer;
    /// <summary>
    /// Pitch and yaw build up in degrees and are converted to radians only when applied.
    /// </summary>
    private float _pitch = 0.0f;
    private float _yaw = 0.0f;

    private CubeSyncServer _cubeSyncServer;

    private const float ScaleIncreaseFactor = 1.1f;
    private const float ScaleDecreaseFactor = 0.9f;

    public void Initialize(CubeSyncServer cubeSyncServer)
    {
        _cubeSyncServer = cubeSyncServer;
    }
    
    public override void _Ready()
    {
        _camera = GetNode<Camera3D>("Camera3D");
        _synchronizer = GetNode<CustomMultiplayerSynchronizer>("MultiplayerSynchronizer");

        // The node name must be the peer id as an integer, otherwise int.Parse throws.
        int peerId = int.Parse(Name);
        // Authority is set on the synchronizer rather than on this node, so later checks ask the
        // synchronizer.
        _synchronizer.SetMultiplayerAuthority(peerId);

        GD.Print($"Player {Name} assigned authority: {peerId}");

        var isLocalPlayer = Multiplayer.GetUniqueId() == peerId;
        GD.Print($"Local ID: {Multiplayer.GetUniqueId()}, Authority ID: {peerId}, Is Local Player: {isLocalPlayer}");

        if (isLocalPlayer)
        {
            _camera.Current = true;
            // The mouse is captured only for the local player, so relative mouse motion keeps
            // arriving.
            Input.MouseMode = Input.MouseModeEnum.Captured;
        }
        else
        {
            _camera.Current = false;
        }
    }

    public override void _PhysicsProcess(double delta)
    {
        // Only local authority should execute movement
        var isLocalPlayer = (bool)_synchronizer.Call("is_multiplayer_authority");

        if (Multiplayer.IsServer())
        {
        }

        if (isLocalPlayer)
        {
            // Movement logic for local player
            Vector3 velocity = Vector3.Zero;
            Vector3 pinchOffset = Vector3.Zero;

            Transform3D cameraTransform = _camera.GlobalTransform;
            // Godot cameras look along -Z, and this basis includes the camera pitch, so W also
            // moves up or down with the view.
            var forward = -cameraTransform.Basis.Z.Normalized();
            var right = cameraTransform.Basis.X.Normalized();

            // Keyboard inputs
            if (Input.IsKeyPressed(Key.W))
                velocity += forward;
            if (Input.IsKeyPressed(Key.S))
                velocity -= forward;
            if (Input.IsKeyPressed(Key.A))
                velocity -= right;
            if (Input.IsKeyPressed(Key.D))
                velocity += right;

            // Handle pinching movement based on touch input
            if (_isPinching && _touchCount >= 2)
            {
                // For example, if both fingers drag 10 px down, averageDelta.Y is 10, and with
                // delta at 1/60 the player moves 10*0.05*100/60, about 0.83 units forward.
                Vector2 delta1 = _touchPosition1 - _previousTouchPosition1;
                Vector2 delta2 = _touchPosition2 - _previousTouchPosition2;
                Vector2 averageDelta = (delta1 + delta2) * 0.5f;

                // Apply forward/backward movement based on vertical touch movement
                pinchOffset += forward * (averageDelta.Y * 0.05f) * Speed * (float)delta;

                // Apply left/right movement based on horizontal touch movement
                pinchOffset += right * (averageDelta.X * 0.05f) * Speed * (float)delta;

                // Update previous positions for the next frame
                _previousTouchPosition1 = _touchPosition1;
                _previousTouchPosition2 = _touchPosition2;
            }

            // The keyboard direction is normalized so that diagonal keys are no faster than single
            // keys, while the pinch offset is added unnormalized.
            if (velocity != Vector3.Zero || pinchOffset != Vector3.Zero)
            {
                GlobalPosition += velocity.Normalized() * Speed * (float)delta + pinchOffset;

                // The synchronizer position is written only on frames where the player actually
                // moved.
                _synchronizer.position = GlobalPosition;
            }
        }
        else
        {
            // Non-authority nodes don't handle movement
        }
    }


    public override void _Input(InputEvent @event)
    {
        var isLocalPlayer = (bool)_synchronizer.Call("is_multiplayer_authority");
        // Input events are ignored on peers that lack authority.
        if (!isLocalPlayer) return;

        if (@event is InputEventMouseMotion mouseMotionEvent)
        {
            _yaw -= mouseMotionEvent.Relative.X * MouseSensitivity;
            _pitch -= mouseMotionEvent.Relative.Y * MouseSensitivity;
            // Clamping to ±89 degrees stops the camera from tipping over the vertical.
            _pitch = Mathf.Clamp(_pitch, -89, 89);

            // Yaw turns the whole node about Y, and pitch turns only the camera about X.
            Rotation = new Vector3(0, _yaw * Mathf.Pi / 180.0f, 0);
            _camera.Rotation = new Vector3(_pitch * Mathf.Pi / 180.0f, 0, 0);
        }

        // Handle touch events on client (local)
        if (@event is InputEventScreenTouch touchEvent)
        {
            if (touchEvent.Pressed)
            {
                // Pressing a finger resets both its current and previous position, so its first
                // physics step adds no movement.
                _touchCount += 1;
                if (touchEvent.Index == 0)
                {
                    _touchPosition1 = touchEvent.Position;
                    _previousTouchPosition1 = touchEvent.Position;
                }
                else if (touchEvent.Index == 1)
                {
                    _touchPosition2 = touchEvent.Position;
                    _previousTouchPosition2 = touchEvent.Position;
                }

                // Pinching begins once a second touch is down.
                if (_touchCount >= 2)
                {
                    _isPinching = true;
                    GD.Print("Pinching started");
                }
            }
            else
            {
                _touchCount -= 1;
                // Dropping below two touches clears every stored position, so a new pinch starts
                // from scratch.
                if (_touchCount < 2)
                {
                    _isPinching = false;
                    _touchPosition1 = Vector2.Zero;
                    _touchPosition2 = Vector2.Zero;
                    _previousTouchPosition1 = Vector2.Zero;
                    _previousTouchPosition2 = Vector2.Zero;
                    GD.Print("Pinching stopped");
                }
            }
        }

        // Handle touch drag events on client (local)
        if (@event is InputEventScreenDrag dragEvent)
        {
            if (dragEvent.Index == 0)
            {
                // A drag updates only the current position; _PhysicsProcess advances the previous
                // one.
                _touchPosition1 = dragEvent.Position;
            }
            else if (dragEvent.Index == 1)
            {
                _touchPosition2 = dragEvent.Position;
            }
        }

        // Handle key events
        if (@event is InputEventKey keyEvent && keyEvent.Pressed)
        {
            if (keyEvent.Keycode == Key.Up)
            {
                // Scale up
                Vector3 newScale = Scale * ScaleIncreaseFactor;
                // The new scale comes from the node's current Scale but is written only to the
                // synchronizer; for example, 1 becomes 1.1.
                _synchronizer.Scale = newScale;
                GD.Print($"[Local] Scaling up to: {newScale}");
            }
            else if (keyEvent.Keycode == Key.Down)
            {
                // Scale down
                Vector3 newScale = Scale * ScaleDecreaseFactor;
                _synchronizer.Scale = newScale;
                GD.Print($"[Local] Scaling down to: {newScale}");
            }
            else if (keyEvent.Keycode == Key.R)
            {
                // Reset scale
                _synchronizer.Scale = Vector3.One;
                GD.Print("[Local] Reset scale to normal.");
            }
            else if (keyEvent.Keycode == Key.Space)
            {
                // The player's position and its rotation in degrees are captured for the new cube.
                Vector3 position = GlobalPosition;
                Vector3 rotation = RotationDegrees;
                long playerId = Multiplayer.GetUniqueId();

                // The server creates the cube itself; a client forwards it through its parent only
                // when that parent is an Example, and otherwise nothing is sent.
                if (Multiplayer.IsServer())
                {
                    _cubeSyncServer.CreateCube(position, rotation, playerId);
                }
                else
                {
                    if (GetParent() is Example example)
                    {
                        example.SendTcpMessage(position, rotation);
                    }
                }
            }
        }
    }
}
