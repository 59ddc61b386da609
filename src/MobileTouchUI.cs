using Godot;
using System;
using System.Collections.Generic;
using System.Text.Json;

public partial class MobileTouchUI : Control
{
    // Joystick nodes
    private Control leftJoystickBase;
    /// <summary>
    /// The knob is placed at (50,50) plus the clamped direction, which treats (50,50) as the centre
    /// of a 100 by 100 base.
    /// </summary>
    private Control leftJoystickKnob;
    
    // Weapon selection menu
    private WeaponSelectionMenu _weaponSelectionMenu;
    
    // Joystick state
    private int leftJoystickTouchIndex = -1;
    /// <summary>
    /// Joystick output with length from 0 to 1, or exactly zero inside the deadzone; both the touch
    /// and the mouse paths write it.
    /// </summary>
    private Vector2 leftJoystickOffset = Vector2.Zero;
    
    // Joystick parameters
    private float joystickRadius = 80f;
    /// <summary>
    /// The deadzone is a fraction of the radius, so 0.1 of 80 means the first 8 pixels of travel
    /// give no movement.
    /// </summary>
    private float joystickDeadzone = 0.1f;
    
    // Action button states
    private bool isJumping = false;
    /// <summary>
    /// Jump, crouch, lasso and shoot are held flags: ButtonDown sets them and ButtonUp clears them.
    /// Boost flips on each press, and teleport is cleared by the first read or at the end of the
    /// frame.
    /// </summary>
    private bool isCrouching = false;
    private bool isLassoing = false;
    private bool isTeleporting = false;
    private bool isBoosting = false;
    private bool isShooting = false;
    
    // Combat Mode UI
    private Godot.Button _combatModeToggle;
    private Godot.AudioStreamPlayer _combatModeAudio;
    private Godot.AudioStreamPlayer _peaceModeAudio;
    private Godot.ColorRect _combatOverlay;

    private class CombatSaveData
    {
        public int AvailablePoints { get; set; }
        public Dictionary<string, int> SkillLevels { get; set; }
        public Dictionary<string, string> ActionMappings { get; set; }
    }

    /// <summary>
    /// Maps an action key such as "JUMP" or "FIRE" to the label a button shows in combat mode; each
    /// successful load replaces the whole dictionary rather than merging into it.
    /// </summary>
    private Dictionary<string, string> _actionMappings = new Dictionary<string, string>();

    private bool _isCombatMode = false;

public override void _Ready()
{
    GD.Print("[MobileTouchUI] _Ready() called");
    
    // Get joystick references
    leftJoystickBase = GetNode<Control>("LeftJoystick/Base");
    leftJoystickKnob = GetNode<Control>("LeftJoystick/Knob");
    
    GD.Print($"[MobileTouchUI] Left joystick base position: {leftJoystickBase.GlobalPosition}");
    
    // Set mouse filter to pass through regular mouse events
    MouseFilter = MouseFilterEnum.Ignore;
    
    // Get weapon selection menu reference
    _weaponSelectionMenu = GetNodeOrNull<WeaponSelectionMenu>("WeaponSelectionMenu");
    // The menu is optional; GetCurrentWeapon returns a fixed name when it is absent.
    if (_weaponSelectionMenu == null)
    {
        GD.PrintErr("[MobileTouchUI] WeaponSelectionMenu node not found!");
    }
    
    // Setup action button connections
    SetupActionButtons();
    // Both setup steps look up the action buttons by name, so those nodes must already be children
    // when _Ready runs.
    SetupCombatMode();
    
    GD.Print("[MobileTouchUI] Mobile touch interface initialized");
}

    private void SetupCombatMode()
    {
        _combatModeToggle = GetNodeOrNull<Godot.Button>("CombatModeToggle");
        _combatModeAudio = GetNodeOrNull<Godot.AudioStreamPlayer>("CombatModeAudio");
        _peaceModeAudio = GetNodeOrNull<Godot.AudioStreamPlayer>("PeaceModeAudio");
        _combatOverlay = GetNodeOrNull<Godot.ColorRect>("CombatOverlay");

        if (_combatModeToggle != null)
        {
            // Changing ButtonPressed emits Toggled, so the M key path in _UnhandledInput also ends
            // up in this handler.
            _combatModeToggle.Toggled += OnCombatModeToggled;
        }
        
        // Load mappings
        LoadCombatData();
    }

    private void OnCombatModeToggled(bool pressed)
    {
        _isCombatMode = pressed;
        
        if (_isCombatMode)
        {
            if (_combatModeAudio != null) _combatModeAudio.Play();
            // Loads the file again on each switch into combat mode, so labels reflect the file as
            // it is now.
            LoadCombatData(); // Reload in case user changed bindings in menu
        }
        else
        {
             if (_peaceModeAudio != null) _peaceModeAudio.Play();
        }
        
        // With SetParallel the overlay fade and all six button tints run together over 0.5 s; run
        // in sequence, the seven 0.5 s steps would take 3.5 s.
        Godot.Tween tween = CreateTween().SetParallel(true);
        
        // Tween overlay opacity
        if (_combatOverlay != null)
        {
            // The "color:a" subproperty path tweens only the alpha, leaving the overlay's RGB as
            // set in the scene.
            tween.TweenProperty(_combatOverlay, "color:a", _isCombatMode ? 0.2f : 0.0f, 0.5f);
        }

        // Tween button colors
        Godot.Color targetColor = _isCombatMode ? Godot.Colors.Red : Godot.Colors.White;
        TweenButtonColor(tween, "JumpButton", targetColor);
        TweenButtonColor(tween, "BoostButton", targetColor);
        TweenButtonColor(tween, "CrouchButton", targetColor);
        TweenButtonColor(tween, "LassoButton", targetColor);
        TweenButtonColor(tween, "ShootButton", targetColor);
        TweenButtonColor(tween, "TeleportButton", targetColor);
        
        // Update button visibility/text
        UpdateActionButtons(_isCombatMode);
    }

    public bool IsCombatMode() => _isCombatMode;

    public override void _UnhandledInput(InputEvent @event)
    {
        // Only fresh key presses count; Echo events come from auto-repeat and would flip the mode
        // back and forth while M is held.
        if (@event is InputEventKey keyEvent && keyEvent.Pressed && !keyEvent.Echo)
        {
            // Combat Mode Toggle (Key 'M')
            if (keyEvent.Keycode == Key.M)
            {
                if (_combatModeToggle != null)
                {
                    _combatModeToggle.ButtonPressed = !_combatModeToggle.ButtonPressed;
                }
            }
        }
    }
    
    private void TweenButtonColor(Godot.Tween tween, string buttonName, Godot.Color color)
    {
        var btn = GetNodeOrNull<Godot.Button>(buttonName);
        if (btn != null)
        {
            // self_modulate tints only the button itself, and it stacks with the Modulate yellow
            // that the boost toggle sets because both multiply the drawn colour.
            tween.TweenProperty(btn, "self_modulate", color, 0.5);
        }
    }
    
    private void UpdateActionButtons(bool combatMode)
    {
        // The third argument is a lookup key into _actionMappings, not display text. For example,
        // TeleportButton shows the "DASH" mapping in combat mode, and it falls back to the emoji
        // label in peace mode or when the key is missing.
        UpdateButtonText("JumpButton", "🚀\nJUMP", "JUMP", combatMode);
        UpdateButtonText("BoostButton", "⚡\nBOOST", "BOOST", combatMode);
        UpdateButtonText("CrouchButton", "⬇️\nDOWN", "CROUCH", combatMode);
        UpdateButtonText("LassoButton", "🪢\nLASSO", "LASSO", combatMode);
        UpdateButtonText("ShootButton", "🔴\nSHOOT", "FIRE", combatMode);
        UpdateButtonText("TeleportButton", "🌀\nTELE", "DASH", combatMode);
    }

    private void UpdateButtonText(string buttonName, string defaultText, string actionKey, bool combatMode)
    {
        var btn = GetNodeOrNull<Godot.Button>(buttonName);
        if (btn == null) return;

        if (combatMode && _actionMappings.ContainsKey(actionKey))
        {
            btn.Text = _actionMappings[actionKey];
        }
        else
        {
            btn.Text = defaultText;
        }
    }

    private void LoadCombatData()
    {
        // When the file is missing the method returns early, and any mappings already loaded stay
        // in use.
        if (!Godot.FileAccess.FileExists("user://combat.json")) return;
        
        using (var file = Godot.FileAccess.Open("user://combat.json", Godot.FileAccess.ModeFlags.Read))
        {
            var content = file.GetAsText();
            try 
            {
                // System.Text.Json matches property names case-sensitively by default, so the JSON
                // keys must be spelled exactly AvailablePoints, SkillLevels and ActionMappings.
                // Malformed JSON throws and is logged below, and the old mappings remain.
                var data = System.Text.Json.JsonSerializer.Deserialize<CombatSaveData>(content);
                // The JSON text "null" gives a null result, and an absent ActionMappings key
                // leaves the property null; in both cases the current mappings are kept.
                if (data != null && data.ActionMappings != null)
                {
                    _actionMappings = data.ActionMappings;
                }
            }
            catch (Exception ex)
            {
                GD.PrintErr("[MobileTouchUI] Failed to load combat data: " + ex.Message);
            }
        }
    }
    
    private void SetupActionButtons()
    {
        // Jump button
        var jumpButton = GetNodeOrNull<Button>("JumpButton");
        if (jumpButton != null)
        {
            // ButtonDown and ButtonUp give hold semantics: IsJumping stays true for as long as the
            // finger stays on the button.
            jumpButton.ButtonDown += () => 
            {
                isJumping = true;
                GD.Print("[MobileTouchUI] Jump pressed!");
            };
            jumpButton.ButtonUp += () => 
            {
                isJumping = false;
                GD.Print("[MobileTouchUI] Jump released!");
            };
            GD.Print("[MobileTouchUI] Jump button connected");
        }
        else
        {
            GD.PrintErr("[MobileTouchUI] Jump button not found!");
        }
        
        // Crouch button
        var crouchButton = GetNodeOrNull<Button>("CrouchButton");
        if (crouchButton != null)
        {
            crouchButton.ButtonDown += () => 
            {
                isCrouching = true;
                GD.Print("[MobileTouchUI] Crouch pressed!");
            };
            crouchButton.ButtonUp += () => 
            {
                isCrouching = false;
                GD.Print("[MobileTouchUI] Crouch released!");
            };
            GD.Print("[MobileTouchUI] Crouch button connected");
        }
        else
        {
            GD.PrintErr("[MobileTouchUI] Crouch button not found!");
        }
        
        // Boost button (toggle)
        var boostButton = GetNodeOrNull<Button>("BoostButton");
        if (boostButton != null)
        {
            // Boost uses Pressed and flips its flag, so it stays on between presses; the yellow
            // Modulate shows the on state.
            boostButton.Pressed += () => 
            {
                isBoosting = !isBoosting;
                GD.Print($"[MobileTouchUI] Boost {(isBoosting ? "ENABLED" : "DISABLED")}!");
                boostButton.Modulate = isBoosting ? new Color(1.0f, 1.0f, 0.0f, 1.0f) : new Color(1, 1, 1, 1);
            };
            GD.Print("[MobileTouchUI] Boost button connected");
        }
        else
        {
            GD.PrintErr("[MobileTouchUI] Boost button not found!");
        }
        
        // Lasso button
        var lassoButton = GetNodeOrNull<Button>("LassoButton");
        if (lassoButton != null)
        {
            lassoButton.ButtonDown += () => 
            {
                isLassoing = true;
                GD.Print("[MobileTouchUI] Lasso pressed!");
            };
            lassoButton.ButtonUp += () => 
            {
                isLassoing = false;
                GD.Print("[MobileTouchUI] Lasso released!");
            };
            GD.Print("[MobileTouchUI] Lasso button connected");
        }
        else
        {
            GD.PrintErr("[MobileTouchUI] Lasso button not found!");
        }
        
        // Teleport button (one-shot)
        var teleportButton = GetNodeOrNull<Button>("TeleportButton");
        if (teleportButton != null)
        {
            // Teleport is a one-shot flag. It is cleared either by the first IsTeleporting call or
            // by the deferred ResetTeleport at the end of this frame, whichever comes first, so a
            // press that nobody reads within the frame is dropped.
            teleportButton.Pressed += () => 
            {
                isTeleporting = true;
                GD.Print("[MobileTouchUI] Teleport pressed!");
                // Reset after one frame
                CallDeferred(nameof(ResetTeleport));
            };
            GD.Print("[MobileTouchUI] Teleport button connected");
        }
        else
        {
            GD.PrintErr("[MobileTouchUI] Teleport button not found!");
        }
        
        // Shoot button
        var shootButton = GetNodeOrNull<Button>("ShootButton");
        if (shootButton != null)
        {
            // Forces the shoot button visible regardless of how the scene sets it.
            shootButton.Visible = true;
            
            shootButton.ButtonDown += () => 
            {
                isShooting = true;
                GD.Print("[MobileTouchUI] Shoot pressed!");
            };
            shootButton.ButtonUp += () => 
            {
                isShooting = false;
                GD.Print("[MobileTouchUI] Shoot released!");
            };
            GD.Print($"[MobileTouchUI] Shoot button connected at position: {shootButton.Position}, visible: {shootButton.Visible}");
        }
        else
        {
            GD.PrintErr("[MobileTouchUI] Shoot button not found!");
        }
        
        // Weapon selection button
        var weaponButton = GetNodeOrNull<Button>("WeaponButton");
        if (weaponButton != null)
        {
            // The weapon button only opens or closes the menu and sets no flag here.
            weaponButton.Pressed += () => ToggleWeaponRadialMenu();
            GD.Print("[MobileTouchUI] Weapon menu toggle button connected");
        }
    }
    
    /// <summary>
    /// Called by name through CallDeferred; nameof keeps that string in step with this method's
    /// name.
    /// </summary>
    private void ResetTeleport()
    {
        isTeleporting = false;
    }
    
    private void ToggleWeaponRadialMenu()
    {
        if (_weaponSelectionMenu != null)
        {
            _weaponSelectionMenu.ToggleMenu();
        }
    }
    public override void _Input(InputEvent @event)
    {
        // While the layer is hidden, all input returns here before it can reach the joystick.
        if (!IsVisibleInTree()) return;
        
        if (@event is InputEventScreenTouch touchEvent)
        {
            HandleTouch(touchEvent);
        }
        else if (@event is InputEventScreenDrag dragEvent)
        {
            HandleDrag(dragEvent);
        }
        else if (@event is InputEventMouseButton mouseButton)
        {
            HandleMouseButton(mouseButton);
        }
        else if (@event is InputEventMouseMotion mouseMotion)
        {
            HandleMouseMotion(mouseMotion);
        }
    }
    
    private void HandleTouch(InputEventScreenTouch touchEvent)
    {
        var touchPos = touchEvent.Position;
        
        if (touchEvent.Pressed)
        {
            // Check if touch is in left joystick area
            if (IsInsideJoystick(touchPos, leftJoystickBase))
            {
                // Stores the finger index so that other fingers, for example ones on the action
                // buttons, neither move nor release the stick.
                leftJoystickTouchIndex = touchEvent.Index;
                UpdateJoystick(touchPos, leftJoystickBase, leftJoystickKnob, ref leftJoystickOffset);
                GD.Print("[MobileTouchUI] Left joystick touched!");
            }
        }
        else
        {
            // Check if this was our joystick
            if (touchEvent.Index == leftJoystickTouchIndex)
            {
                // -1 means no finger owns the joystick.
                leftJoystickTouchIndex = -1;
                leftJoystickOffset = Vector2.Zero;
                // (50,50) is the same base-centre position that UpdateJoystick uses for the knob.
                leftJoystickKnob.Position = new Vector2(50, 50); // Center position
                GD.Print("[MobileTouchUI] Left joystick released!");
            }
        }
    }
    
    private void HandleDrag(InputEventScreenDrag dragEvent)
    {
        var touchPos = dragEvent.Position;
        
        // Update left joystick if this is its touch
        if (dragEvent.Index == leftJoystickTouchIndex)
        {
            UpdateJoystick(touchPos, leftJoystickBase, leftJoystickKnob, ref leftJoystickOffset);
        }
    }
    
    private bool IsInsideJoystick(Vector2 touchPos, Control joystickBase)
    {
        // The hit area is a circle of joystickRadius around the base centre. For a base at
        // (40,500) of size (100,100), the centre is (90,550); a touch at (150,600) is about 78.1
        // away and counts as inside.
        var center = joystickBase.GlobalPosition + joystickBase.Size / 2;
        var distance = touchPos.DistanceTo(center);
        return distance <= joystickRadius;
    }
    
    private void UpdateJoystick(Vector2 touchPos, Control joystickBase, Control joystickKnob, ref Vector2 offset)
    {
        // Worked example: a touch 200 px right of centre gives direction (200,0), which is clamped
        // to (80,0), places the knob at (130,50) and sets the offset to (1,0). A touch 5 px right
        // moves the knob, but the offset of 0.0625 falls under the deadzone and becomes zero.
        var center = joystickBase.GlobalPosition + joystickBase.Size / 2;
        var direction = touchPos - center;
        var distance = direction.Length();
        
        // Clamp distance to joystick radius
        if (distance > joystickRadius)
        {
            // This branch runs only when the distance is above 80, so Normalized never sees a zero
            // vector here.
            direction = direction.Normalized() * joystickRadius;
        }
        
        // Update knob position relative to base
        var baseLocalPos = new Vector2(50, 50); // Center of base (100/2)
        joystickKnob.Position = baseLocalPos + direction;
        
        // Calculate normalized offset (-1 to 1)
        offset = direction / joystickRadius;
        
        // Apply deadzone
        if (offset.Length() < joystickDeadzone)
        {
            // The whole vector is zeroed without rescaling, so the output jumps from 0 straight to
            // a length of 0.1 once the deadzone is passed.
            offset = Vector2.Zero;
        }
    }
    
    /// <summary>
    /// Gets the current movement input as a Vector2 (x, y)
    /// </summary>
    public Vector2 GetMovementInput()
    {
        // These are screen coordinates, so y grows downward and pushing the stick up gives a
        // negative y.
        return leftJoystickOffset;
    }
    
    /// <summary>
    /// Gets the current turning input as a float (-1 to 1)
    /// </summary>
    public float GetTurningInput()
    {
        // Touch input has no turning control, so this always returns 0.
        return 0.0f;
    }
    
    /// <summary>
    /// Gets the current movement mode as a string
    /// </summary>
    public string GetCurrentMovementMode()
    {
        return "Walk"; // Default movement mode for touch interface
    }
    
    /// <summary>
    /// Gets the current weapon mode as a string
    /// </summary>
    public string GetCurrentWeapon()
    {
        // "Damage Laser" is the fallback when no weapon menu was found.
        return _weaponSelectionMenu != null ? _weaponSelectionMenu.GetCurrentWeapon() : "Damage Laser";
    }
    
    /// <summary>
    /// Gets the current jump state
    /// </summary>
    public bool IsJumping()
    {
        return isJumping;
    }
    
    /// <summary>
    /// Gets the current crouch state
    /// </summary>
    public bool IsCrouching()
    {
        return isCrouching;
    }
    
    /// <summary>
    /// Gets the current lasso state
    /// </summary>
    public bool IsLassoing()
    {
        return isLassoing;
    }
    
    /// <summary>
    /// Gets the current teleport state
    /// </summary>
    public bool IsTeleporting()
    {
        // Reset teleport after being read once
        var wasTeleporting = isTeleporting;
        // Read-and-clear: only the first caller after a press sees true.
        if (isTeleporting) isTeleporting = false;
        return wasTeleporting;
    }
    
    /// <summary>
    /// Gets the current boost state
    /// </summary>
    public bool IsBoosting()
    {
        return isBoosting;
    }
    
    /// <summary>
    /// Gets the current shooting state
    /// </summary>
    public bool IsShooting()
    {
        return isShooting;
    }

    public override void _Process(double delta)
    {
    }
    
    /// <summary>
    /// Mouse counterpart of leftJoystickTouchIndex, which lets a desktop pointer drive the same
    /// stick and offset.
    /// </summary>
    bool leftMouseDown = false;
    
    private void HandleMouseButton(InputEventMouseButton mouseButton)
    {
        var pos = mouseButton.Position;
        
        if (mouseButton.ButtonIndex == MouseButton.Left)
        {
            if (mouseButton.Pressed)
            {
                // Check if mouse click is in left joystick area
                if (IsInsideJoystick(pos, leftJoystickBase))
                {
                    leftMouseDown = true;
                    UpdateJoystick(pos, leftJoystickBase, leftJoystickKnob, ref leftJoystickOffset);
                    GD.Print("[MobileTouchUI] Left joystick clicked with mouse!");
                }
            }
            else
            {
                // A release anywhere recentres the stick, but only if the press began inside the
                // base circle.
                if (leftMouseDown)
                {
                    leftMouseDown = false;
                    leftJoystickOffset = Vector2.Zero;
                    leftJoystickKnob.Position = new Vector2(50, 50);
                    GD.Print("[MobileTouchUI] Left joystick released (mouse)!");
                }
            }
        }
    }
    
    private void HandleMouseMotion(InputEventMouseMotion mouseMotion)
    {
        var pos = mouseMotion.Position;
        
        // Motion outside the circle still updates the stick, and UpdateJoystick clamps it to the
        // rim.
        if (leftMouseDown)
        {
            UpdateJoystick(pos, leftJoystickBase, leftJoystickKnob, ref leftJoystickOffset);
        }
    }
}
