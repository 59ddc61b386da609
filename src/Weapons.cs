/*
 * Drives the player's laser each frame. HandleInput reads the shoot inputs and checks for a target
 * locked by the lasso indicator; while both are present it turns the player's laser on, fills a
 * bubble on the target, damages and pushes it, and notifies towers. The active flag, the laser
 * target and the bubble being filled are kept between frames, so HandleInput must run every frame
 * with that frame's delta. Setup must be called first; without a lasso indicator the laser never
 * turns on.
 */
using Godot;

public partial class Weapons : Node // Inherit Node
{
    // No exports needed if set via Setup

    private Home _home;
    private Player _player;
    private MobileTouchUI _mobileTouchUI;
    private LassoTargetIndicator _lassoIndicator;

    // Laser state tracking
    private bool _isLaserActive = false;
    /// <summary>
    /// Bubble being filled. It stays null when the target has no bubble or the bubble is already
    /// completed, and progress is only added while it is set.
    /// </summary>
    private Bubble _currentTargetedBubble = null;
    /// <summary>
    /// Target the laser was turned on for. Each frame it is compared with the indicator's current
    /// target to detect a switch.
    /// </summary>
    private Node _laserTarget = null;

    /// <summary>
    /// Must run before HandleInput, which returns early while the player is null or freed.
    /// </summary>
    public void Setup(Home home, Player player)
    {
        _home = home;
        _player = player;
    }

    /// <summary>
    /// Optional: while this is null, touch shooting is ignored and only the R key or InputShoot
    /// fire.
    /// </summary>
    public void SetMobileTouchUI(MobileTouchUI mobileTouchUI)
    {
        _mobileTouchUI = mobileTouchUI;
    }

    public void SetLassoIndicator(LassoTargetIndicator lassoIndicator)
    {
        _lassoIndicator = lassoIndicator;
    }

    /// <summary>
    /// Releasing shoot, or losing the lock target while holding it, turns the laser off and stops
    /// the bubble's progress.
    /// </summary>
    public void HandleInput(double delta, bool allowFiring = true)
    {
        if (_player == null || !GodotObject.IsInstanceValid(_player))
        {
            return;
        }

        var isPossessing = _player != null && _player.IsPossessing; // Check player possession state

        bool shootPressed = false;
        // Keyboard and touch input count only for a user-controlled player that is not possessing
        // something.
        if (allowFiring && _player.IsUserControlled && !isPossessing)
        {
            shootPressed = Input.IsKeyPressed(Key.R) || (_mobileTouchUI != null && _mobileTouchUI.IsShooting());
        }

        // InputShoot fires even while possessing or not user-controlled; only allowFiring can
        // block it.
        if (allowFiring && _player != null && _player.InputShoot)
        {
            shootPressed = true;
        }

        if (shootPressed)
        {
            if (_lassoIndicator != null && _lassoIndicator.HasTarget())
            {
                var target = _lassoIndicator.GetCurrentTarget();

                if (target != null && GodotObject.IsInstanceValid(target))
                {
                    // A new lock target while firing restarts activation on that target
                    if (_isLaserActive && target != _laserTarget)
                    {
                        if (_currentTargetedBubble != null)
                        {
                            _currentTargetedBubble.StopProgress();
                            _currentTargetedBubble = null;
                        }
                        _isLaserActive = false;
                    }

                    // Proper laser activation logic
                    if (!_isLaserActive)
                    {
                        // Get bubble component and activate laser
                        if (_player != null)
                        {
                            // The bubble is looked up only when the laser turns on. Switching
                            // targets while the laser stays active stops the first bubble and
                            // turns the laser on again for the new target.
                            Bubble targetedBubble = null;
                            if (target.HasMeta("bubble_index"))
                            {
                                // The bubble is created on first use as a child named
                                // BubbleComponent, so later lookups by that name find it. It is
                                // initialised from the bubble_index and planet_node meta only when
                                // it is created.
                                targetedBubble = target.GetNodeOrNull<Bubble>("BubbleComponent");
                                if (targetedBubble == null)
                                {
                                    targetedBubble = new Bubble();
                                    targetedBubble.Name = "BubbleComponent";
                                    target.AddChild(targetedBubble);

                                    var bubbleIndex = (int)target.GetMeta("bubble_index");
                                    var planet = target.GetMeta("planet_node").As<Planet>();
                                    targetedBubble.Initialize(target, planet, bubbleIndex);
                                }
                            }

                            // For a target without a bubble, or with a completed one, the laser
                            // still turns on, but the colour is not set here and no progress is
                            // added.
                            if (targetedBubble != null && !targetedBubble.IsCompleted())
                            {
                                // Set laser color for bubble targets
                                _player.SetLaserColor(new Color(0.2f, 0.8f, 1f, 1f));
                                
                                targetedBubble.StartProgress();
                                _currentTargetedBubble = targetedBubble;
                            }
                            else
                            {
                                _currentTargetedBubble = null;
                            }
                            
                            _player.SetLaserActive(true, target);
                            _isLaserActive = true;
                            _laserTarget = target;
                        }
                    }

                    // Continue laser effects while active
                    if (_isLaserActive && _currentTargetedBubble != null && !_currentTargetedBubble.IsCompleted())
                    {
                        // Scaled by delta so progress is frame-rate independent. At 60 fps each
                        // frame adds about 0.0033, and five seconds of steady firing add 1.0 in
                        // total.
                        const float LASER_PROGRESS_RATE = 0.2f; // Progress per second
                        _currentTargetedBubble.AddProgress(LASER_PROGRESS_RATE * (float)delta, _player);
                    }

                    if (_isLaserActive && target != null && GodotObject.IsInstanceValid(target))
                    {
                        // At 60 fps each frame deals about 0.33 damage, or 20 per second of
                        // firing. Nothing is dealt once the object reports it is destroyed.
                        const float LASER_DAMAGE_RATE = 20f; // Damage per second
                        var destructible = target.GetNodeOrNull<DestructibleObject>("DestructibleObject");
                        if (destructible != null && !destructible.IsDestroyed())
                        {
                            destructible.OnLaserHit(LASER_DAMAGE_RATE * (float)delta, _player);
                        }

                        // Apply continuous push force while laser is hitting objects
                        var direction = (target.GlobalPosition - _player.GlobalPosition).Normalized();

                        const float LASER_PUSH_FORCE = 20f;
                        // The force points from the player toward the target and is applied again
                        // on every frame the laser stays on it.
                        target.ApplyCentralForce(direction * LASER_PUSH_FORCE);
                    }
					
                    if (_isLaserActive && target != null && GodotObject.IsInstanceValid(target))
                    {
                        if (target is AnomalousTower tower)
                        {
                            // Called once per frame with no delta, so how much each call counts is
                            // up to the tower.
                            tower.OnLaserHit(_player);
                        }
                    }
                }
            }
            else if (_isLaserActive)
            {
                if (_player != null)
                {
                    _player.SetLaserActive(false, null);
                    _isLaserActive = false;
                    
                    if (_currentTargetedBubble != null)
                    {
                        _currentTargetedBubble.StopProgress();
                        _currentTargetedBubble = null;
                    }
                }
            }
        }
        else if (_isLaserActive)
        {
            // Shoot was released: same shutdown as losing the lock target while shoot is held.
            if (_player != null)
            {
                _player.SetLaserActive(false, null);
                _isLaserActive = false;
                
                if (_currentTargetedBubble != null)
                {
                    _currentTargetedBubble.StopProgress();
                    _currentTargetedBubble = null;
                }
            }
        }
    }

    // Check laser state
    public bool IsLaserActive()
    {
        // Reflects the state left by the last HandleInput call.
        return _isLaserActive;
    }
}
