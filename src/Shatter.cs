using Godot;

/// <summary>
/// Controls the shatter animation - camera moves toward player and holds at fixed point.
/// Camera doesn't rotate with the player; it points at the shattered pieces.
/// The player itself handles the actual shattering visual effect.
/// </summary>
public partial class Shatter : Node
{
    private Camera3D _camera;
    private Player _player;
    private bool _isAnimating = false;
    private float _timer = 0f;
    
    // Animation timing: 2 seconds pan + 2 seconds hold
    private const float PAN_DURATION = 2.0f;
    private const float HOLD_DURATION = 2.0f;
    /// <summary>
    /// Must equal PAN_DURATION plus HOLD_DURATION; the hold branch ends when the timer reaches this
    /// value.
    /// </summary>
    private const float TOTAL_DURATION = 4.0f;
    
    private Vector3 _startPos;
    private Quaternion _startRot;
    private Vector3 _targetPos;
    private Quaternion _targetRot;
    
    public bool IsAnimating => _isAnimating;
    
    public void Initialize(Camera3D camera, Player player)
    {
        _camera = camera;
        _player = player;
    }

    public void Trigger()
    {
        if (_player != null && GodotObject.IsInstanceValid(_player))
        {
            GD.Print("[Shatter] 💥 Triggering shatter effect!");
            _player.Shatter();
            
            // Start camera pan animation
            if (_camera != null)
            {
                _startPos = _camera.GlobalPosition;
                // The local Quaternion is stored but the target comes from the global transform,
                // so the pan only matches when the camera has no rotated parent.
                _startRot = _camera.Quaternion;
                
                // Calculate target position - keep player in frame while shattering
                Vector3 playerPos = _player.GlobalPosition;
                Vector3 offset = new Vector3(5, 3, 5); // Diagonal offset for better framing
                // The offset is in world axes, so the end point does not depend on which way the
                // player faces.
                _targetPos = playerPos + offset;
                
                // Calculate rotation to look at the shattered pieces
                Transform3D t = new Transform3D(Basis.Identity, _targetPos).LookingAt(playerPos, Vector3.Up);
                _targetRot = t.Basis.GetRotationQuaternion();
                
                _isAnimating = true;
                _timer = 0f;
                // Making the camera current lets the pan show even if another camera was active.
                _camera.Current = true;
                
                GD.Print("[Shatter] 📷 Starting camera pan to player (3 seconds)");
            }
        }
        else
        {
            GD.PrintErr("[Shatter] ⚠️ Cannot trigger shatter: player is null or invalid");
        }
    }

    public override void _PhysicsProcess(double delta)
    {
        if (!_isAnimating || _camera == null) return;
        
        _timer += (float)delta;
        
        if (_timer < PAN_DURATION)
        {
            // Smooth interpolation toward target over PAN_DURATION
            float t = Mathf.Clamp(_timer / PAN_DURATION, 0, 1);
            // Ease-in-out using cubic
            float smoothT = t < 0.5f ? 4 * t * t * t : 1 - Mathf.Pow(-2 * t + 2, 3) / 2;
            
            _camera.GlobalPosition = _startPos.Lerp(_targetPos, smoothT);
            _camera.Quaternion = _startRot.Slerp(_targetRot, smoothT);
        }
        else if (_timer < TOTAL_DURATION)
        {
            // Hold at fixed position for HOLD_DURATION
            // Camera stays focused on the shattered pieces/player area
            _camera.GlobalPosition = _targetPos;
            _camera.Quaternion = _targetRot;
        }
        else
        {
            // Animation complete
            _isAnimating = false;
            GD.Print("[Shatter] 📷 Shatter camera sequence complete (4 seconds total)");
        }
    }
}
