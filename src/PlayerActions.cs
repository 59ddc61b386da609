/*
 * Turns the player's key, touch or scripted input into movement, lasso, teleport, weapon and
 * combat-skill actions. HandleActions is the per-frame entry point: it decays skill cooldowns,
 * then runs each action handler in a fixed order, and each handler reads its button through
 * CheckInput. In combat mode, an action with a skill mapped to it in the loaded combat settings
 * casts that skill through ExecuteCombatAction and PerformSkill. Otherwise the action keeps its
 * normal behaviour. The handlers share the lasso state, the skill levels and the was-pressed flags
 * used to detect the first frame of a press.
 */
using Godot;
using System.Text.Json;
using System.Collections.Generic;

public class PlayerActions
{
    /// <summary>
    /// Owning player; every handler reads its input, physics body, weapons and lasso indicator
    /// through it.
    /// </summary>
    private Player _player;
    private const float FLY_SPEED = 8.0f;
    /// <summary>
    /// Seconds a skill is locked after it is triggered; at 60 frames per second this is about 69
    /// frames.
    /// </summary>
    private const float DEFAULT_COOLDOWN = 1.15f; // Global Cooldown

    public PlayerActions(Player player)
    {
        _player = player;
    }

    /// <summary>
    /// Maps an action name such as "FIRE" to a skill name; an empty or missing entry means the
    /// action keeps its normal behaviour.
    /// </summary>
    private Dictionary<string, string> _combatActionMappings = new Dictionary<string, string>();
    /// <summary>
    /// Skill name to level, copied into each spawned effect; Pulse Step treats a missing entry as
    /// level 1.
    /// </summary>
    private Dictionary<string, int> _skillLevels = new Dictionary<string, int>();
    /// <summary>
    /// Set when Leap Slam is cast and cleared on the next body contact in combat mode, which
    /// triggers the impact.
    /// </summary>
    private bool _isLeapSlamming = false;
    private bool _isLassoing = false;
    private bool _wasLassoPressed = false;
    /// <summary>
    /// Node the lasso is attached to; it is used again on release to undo the quest flag it set.
    /// </summary>
    private RigidBody3D _lassoTarget = null;
    private bool _wasTeleportPressed = false;
    private bool _wasJumpPressed = false;
    private Dictionary<string, bool> _wasActionPressed = new Dictionary<string, bool>();

    public void LoadCombatMappings()
    {
        // Without a saved file the mappings stay empty, so HasSkillAssigned is false for every
        // action and all actions keep their normal behaviour.
        if (!FileAccess.FileExists("user://combat.json")) return;
        
        using var file = FileAccess.Open("user://combat.json", FileAccess.ModeFlags.Read);
        string jsonContent = file.GetAsText();
        
        try {
            // Malformed JSON is swallowed by the empty catch. A null object or null property
            // leaves the current dictionary in place, so a partial file only replaces what it
            // contains.
            var data = JsonSerializer.Deserialize<CombatMenu.CombatSaveData>(jsonContent);
            if (data != null) {
                if (data.ActionMappings != null) _combatActionMappings = data.ActionMappings;
                if (data.SkillLevels != null) _skillLevels = data.SkillLevels;
            }
        } catch {}
    }


    /// <summary>
    /// Must run once per physics frame with that frame's delta, because cooldowns count down by
    /// delta and the was-pressed flags compare against the previous call.
    /// </summary>
    public void HandleActions(double delta)
    {
        // Update Cooldowns
        var keys = new List<string>(_skillCooldowns.Keys);
        // Iterates over a snapshot of the keys so cooldown values can be written during the loop.
        // Values may dip slightly below zero, which the check in ExecuteCombatAction treats as
        // ready.
        foreach (var key in keys)
        {
            if (_skillCooldowns[key] > 0) _skillCooldowns[key] -= (float)delta;
        }

        Vector3 upDir = _player.Basis.Y;
        bool combatMode = _player.IsCombatMode;
        
        // Combat Mode DASH
        if (combatMode && CheckInput("DASH"))
        {
            // DASH has no normal behaviour of its own here; without a DASH mapping
            // ExecuteCombatAction returns at once, and E is then handled by ActionTeleport.
            ExecuteCombatAction("DASH");
        }

        // Jump and crouch get the player's local up axis, while Leap Slam works out up from the
        // planet centre instead.
        ActionJump(upDir, combatMode);
        ActionCrouch(upDir, combatMode);
        ActionLasso(combatMode);
        ActionTeleport(combatMode);
        ActionBoost(combatMode);
        ActionFire(combatMode, delta);
    }

    private Dictionary<string, float> _skillCooldowns = new Dictionary<string, float>();

    /// <summary>
    /// Callers only invoke this while the action's button is down. Cooldowns are keyed by skill
    /// name rather than action, so two actions mapped to the same skill share one cooldown.
    /// </summary>
    private void ExecuteCombatAction(string actionName)
    {
        if (!_combatActionMappings.ContainsKey(actionName)) return;
        var skill = _combatActionMappings[actionName];
        if (string.IsNullOrEmpty(skill)) return;

        // Cooldown Check
        if (_skillCooldowns.ContainsKey(skill) && _skillCooldowns[skill] > 0) return;

        // Trigger
        bool pressed = CheckInput(actionName);
        if (pressed)
        {
            // Example: pressing at t=0 sets 1.15; further calls return early until HandleActions
            // has subtracted at least 1.15 seconds.
            _skillCooldowns[skill] = DEFAULT_COOLDOWN;
        }
        
        // Holding the key recasts the skill each time the cooldown expires.
        PerformSkill(skill);
    }

    private bool _isBoosting = false;
    public bool IsBoosting => _isBoosting;
    private bool _wasBoostPressed = false;

    /// <summary>
    /// In normal mode F toggles boost only on the first frame of a press. In combat mode with a
    /// BOOST skill, holding F recasts the skill whenever it comes off cooldown.
    /// </summary>
    private void ActionBoost(bool combatMode)
    {
        bool pressed = CheckInput("BOOST");
        
        // Toggle Logic
        if (combatMode && HasSkillAssigned("BOOST"))
        {
             if (pressed) ExecuteCombatAction("BOOST");
        }
        else
        {
            if (pressed && !_wasBoostPressed)
            {
                // The toggle flips on each fresh press, so pressing once turns boost on and
                // pressing again turns it off.
                _isBoosting = !_isBoosting;
                
                // Update Player Comet Mode (This toggles engine while boosting)
                _player.SetBoostTrailEmitting(_isBoosting);
                _player.SetCometMode(_isBoosting); // Handle overlay transition
                
                if (!_isBoosting) {
                     // Restore standard planet visuals if needed
                     _player.ApplyVisuals();
                }
            }
        }
        
        // Updated in both branches, so entering or leaving combat mode while F is held does not
        // cause an extra toggle.
        _wasBoostPressed = pressed;
    }

    /// <summary>
    /// Weapons.HandleInput is called every frame in both modes. It gets false when a FIRE skill is
    /// mapped in combat mode and true otherwise.
    /// </summary>
    private void ActionFire(bool combatMode, double delta) {
        bool pressed = CheckInput("FIRE");
        
        if (combatMode && HasSkillAssigned("FIRE")) {
             // Combat Mode: the Fire button triggers the assigned skill instead of shooting
             if (pressed) ExecuteCombatAction("FIRE"); 
             
             if (_player.Weapons != null)
             {
                  _player.Weapons.HandleInput(delta, false);
             }
             return; 
        }

        // Normal Mode
        if (_player.Weapons != null)
        {
             _player.Weapons.HandleInput(delta, true);
        }
    }

    /// <summary>
    /// While a laser is active the jump does nothing, but the pressed flag is still recorded.
    /// </summary>
    private void ActionJump(Vector3 upDir, bool combatMode)
    {
        bool pressed = CheckInput("JUMP");
        
        if (combatMode && HasSkillAssigned("JUMP"))
        {
            if (pressed) ExecuteCombatAction("JUMP");
        }
        else
        {
            if (pressed)
            {
                // On the first frame of a press the player gets an impulse of 8*5 = 40 times its
                // mass along up. On later frames while the key is held, it gets a continuous force
                // of 8*20 = 160 times its mass.
                if (!_wasJumpPressed && (_player.Weapons == null || !_player.Weapons.IsLaserActive()))
                {
                    _player.ApplyCentralImpulse(upDir * 8.0f * _player.Mass * 5.0f); // Heavy Impulse
                }
                else if (_player.Weapons == null || !_player.Weapons.IsLaserActive())
                {
                    _player.ApplyCentralForce(upDir * 8.0f * _player.Mass * 20.0f);
                }
            }
        }
        _wasJumpPressed = pressed;
    }

    /// <summary>
    /// Crouch has no first-press edge: while held and no laser is active, it pushes down with 80
    /// times the mass every frame.
    /// </summary>
    private void ActionCrouch(Vector3 upDir, bool combatMode)
    {
        bool pressed = CheckInput("CROUCH");
        
        if (combatMode && HasSkillAssigned("CROUCH"))
        {
            if (pressed) ExecuteCombatAction("CROUCH");
        }
        else if (pressed)
        {
            if (_player.Weapons == null || !_player.Weapons.IsLaserActive())
            {
                _player.ApplyCentralForce(-upDir * 8.0f * _player.Mass * 10.0f);
            }
        }
    }

    /// <summary>
    /// Outside a mapped combat skill, each fresh press of Q alternately attaches and releases the
    /// lasso through ToggleLasso.
    /// </summary>
    private void ActionLasso(bool combatMode)
    {
        bool pressed = CheckInput("LASSO");

        if (combatMode && HasSkillAssigned("LASSO"))
        {
            if (pressed) ExecuteCombatAction("LASSO");
        }
        else
        {
            if (pressed && !_wasLassoPressed)
            {
                ToggleLasso();
            }
        }
        _wasLassoPressed = pressed;
    }

    /// <summary>
    /// Teleport shares its key and touch input with DASH, so it is disabled when a DASH skill would
    /// consume the same press.
    /// </summary>
    private void ActionTeleport(bool combatMode)
    {
        // In Combat Mode, Key E is reserved for the DASH skill when one is assigned.
        if (combatMode && HasSkillAssigned("DASH")) return; // E is reserved for Skill
        
        bool pressed = Input.IsKeyPressed(Key.E) || (_player.MobileTouchUI != null && _player.MobileTouchUI.IsTeleporting());
        // Scripted players ignore the keyboard and touch UI here and use their InputTeleport
        // field.
        if (!_player.IsUserControlled) pressed = _player.InputTeleport;
        
        // Fires on the first frame of a press only, so holding E teleports once.
        if (pressed && !_wasTeleportPressed)
        {
            TeleportToLassoTarget();
        }
        _wasTeleportPressed = pressed;
    }

    // --- Skills ---

    public bool CheckInput(string actionName)
    {
        // Players not controlled by the user read the matching Input* field instead of devices. An
        // action name not listed returns false in both branches.
        if (!_player.IsUserControlled)
        {
            switch(actionName)
            {
                case "JUMP": return _player.InputJump;
                case "CROUCH": return _player.InputCrouch;
                case "LASSO": return _player.InputLasso;
                case "FIRE": return _player.InputShoot;
                case "BOOST": return _player.InputBoost;
                case "DASH": return _player.InputTeleport; // Mapping E -> DASH
            }
            return false;
        }

        switch(actionName)
        {
            case "JUMP": return Input.IsKeyPressed(Key.Space) || (_player.MobileTouchUI != null && _player.MobileTouchUI.IsJumping());
            case "CROUCH": return Input.IsKeyPressed(Key.C) || (_player.MobileTouchUI != null && _player.MobileTouchUI.IsCrouching());
            case "LASSO": return Input.IsKeyPressed(Key.Q) || (_player.MobileTouchUI != null && _player.MobileTouchUI.IsLassoing());
            case "FIRE": return Input.IsKeyPressed(Key.R) || (_player.MobileTouchUI != null && _player.MobileTouchUI.IsShooting());
            case "BOOST": return Input.IsKeyPressed(Key.F) || (_player.MobileTouchUI != null && _player.MobileTouchUI.IsBoosting());
            case "DASH": return Input.IsKeyPressed(Key.E) || (_player.MobileTouchUI != null && _player.MobileTouchUI.IsTeleporting());
        }
        return false;
    }

    /// <summary>
    /// An action counts as assigned only when it has a non-empty skill name; this decides between
    /// combat and normal behaviour in every handler.
    /// </summary>
    private bool HasSkillAssigned(string actionName)
    {
        return _combatActionMappings.ContainsKey(actionName) && !string.IsNullOrEmpty(_combatActionMappings[actionName]);
    }

    /// <summary>
    /// Skill names not matched by a case only produce the log line and have no effect.
    /// </summary>
    private void PerformSkill(string skillName)
    {
        GD.Print($"[Player] Performing Skill: {skillName}");
        
        switch (skillName)
        {
            case "Leap Slam":
                // Dash forward + up, then Slam
                Vector3 upDir = (_player.GlobalPosition - _player.CurrentPlanetCenter).Normalized();
                // When the planet centre is at the origin, upDir falls back to world up.
                if (_player.CurrentPlanetCenter == Vector3.Zero) upDir = Vector3.Up;
                
                // Jump Up + Forward
                _player.ApplyCentralImpulse(upDir * _player.Mass * 20.0f + -_player.Basis.Z * _player.Mass * 10.0f);
                
                // The slam waits for OnBodyEntered; if the player leaves combat mode before
                // contact, the flag stays set until a contact in combat mode.
                _isLeapSlamming = true;
                break;
            case "Black Hole":
                PerformBlackHole();
                break;
            case "Pulse Step":
                PerformPulseStep();
                break;
            case "White Nova":
                PerformWhiteNova();
                break;
            case "Shockwave":
                PerformShockwave();
                break;
        }
    }

    /// <summary>
    /// Connected to the player's body contacts; only the first contact after a Leap Slam cast in
    /// combat mode triggers the impact.
    /// </summary>
    public void OnBodyEntered(Node body)
    {
        if (_isLeapSlamming && _player.IsCombatMode)
        {
            _isLeapSlamming = false;
            PerformLeapSlamImpact();
        }
    }

    private void PerformLeapSlamImpact()
    {
        GD.Print("[Player] Leap Slam Impact!");
        // AoE Stun
        // Spawn Particle
        
        var effectScene = GD.Load<PackedScene>("res://scenes/effects/LeapSlamEffect.tscn");
        if (effectScene != null)
        {
            var effect = effectScene.Instantiate<LeapSlamEffect>();
            effect.Instigator = _player;
            if (_skillLevels.ContainsKey("Leap Slam")) effect.SkillLevel = _skillLevels["Leap Slam"];
            // The effect is added under the player's parent before its global position is set, so
            // the position is resolved inside the tree. Initialize runs last, once the level and
            // position are in place.
            _player.GetParent().AddChild(effect);
            effect.GlobalPosition = _player.GlobalPosition;
            effect.Initialize();
        }
    }

    /// <summary>
    /// Spawns the shockwave at the player's position with the instigator and, if saved, the skill
    /// level.
    /// </summary>
    private void PerformShockwave()
    {
         var effectScene = GD.Load<PackedScene>("res://scenes/effects/ShockwaveEffect.tscn");
         if (effectScene != null)
         {
             var effect = effectScene.Instantiate<ShockwaveEffect>();
             effect.Instigator = _player;
             if (_skillLevels.ContainsKey("Shockwave")) effect.SkillLevel = _skillLevels["Shockwave"];
             _player.GetParent().AddChild(effect);
             effect.GlobalPosition = _player.GlobalPosition;
         }
    }

    /// <summary>
    /// Casts a 50-unit ray along the player's forward (-Z) axis, excluding the player's own body.
    /// If the ray hits another Player, it knocks that player along the same axis scaled by power.
    /// </summary>
    private void FireProjectile(string type, float power)
    {
        var spaceState = _player.GetWorld3D().DirectSpaceState;
        var query = PhysicsRayQueryParameters3D.Create(_player.GlobalPosition, _player.GlobalPosition - _player.Basis.Z * 50.0f);
        query.Exclude = new Godot.Collections.Array<Rid> { _player.GetRid() };
        
        var result = spaceState.IntersectRay(query);
        if (result.Count > 0)
        {
            var collider = result["collider"].As<Node>();
            if (collider is Player target)
            {
                Vector3 dir = -_player.Basis.Z;
                target.ApplyCombatKnockback(dir * power, 15.0f);
                
                // Visual Hit
                SpawnParticleEffect("hit_spark", Colors.Red, result["position"].AsVector3());
            }
        }
    }
    
    private void SpawnParticleEffect(string name, Color color, Vector3? pos = null)
    {
    }

    /// <summary>
    /// Attaching needs a current indicator target. Without one, a press does nothing and the lasso
    /// stays released.
    /// </summary>
    private void ToggleLasso()
    {
        if (!_isLassoing)
        {
            // Attach to Lasso Indicator Target
            if (_player.LassoIndicator != null && _player.LassoIndicator.HasTarget())
            {
                _lassoTarget = _player.LassoIndicator.GetCurrentTarget();
                
                // Physical Lasso Visuals
                if (_player.PhysicalLasso == null)
                {
                    // The PhysicalLasso is created on first use under the player's parent and
                    // reused on later attaches.
                    _player.PhysicalLasso = new PhysicalLasso();
                    _player.GetParent()?.AddChild(_player.PhysicalLasso);
                }
                
                if (_player.PhysicalLasso != null)
                {
                    _player.PhysicalLasso.Deploy(_player, _lassoTarget);
                    _isLassoing = true;
                    
                    // Play Sound on ACTUAL Attach (Latch)
                    PlaySound("pop_connect");
                    
                    // --- QUEST LOGIC ---
                    if (_lassoTarget.Name == "LassoTarget" && _lassoTarget.GetParent() is Dync d)
                    {
                        d.SetLassoed(true);
                    }
                    else if (_lassoTarget.Name == "ReturnBubbleTarget" && _lassoTarget.GetParent() is ReturnBubble b)
                    {
                        b.SetLassoed(true);
                    }
                }
            }
        }
        else
        {
            // --- QUEST LOGIC CLEANUP ---
             if (_lassoTarget != null && GodotObject.IsInstanceValid(_lassoTarget))
             {
                 // The target may have been freed while attached, hence the validity check before
                 // its quest flag is cleared.
                 if (_lassoTarget.Name == "LassoTarget" && _lassoTarget.GetParent() is Dync d)
                 {
                     d.SetLassoed(false);
                 }
                 else if (_lassoTarget.Name == "ReturnBubbleTarget" && _lassoTarget.GetParent() is ReturnBubble b)
                 {
                     b.SetLassoed(false);
                 }
             }

            if (_player.PhysicalLasso != null)
            {
                _player.PhysicalLasso.Retract();
            }
            
            // Release always clears state and plays the disconnect sound, even if no PhysicalLasso
            // exists.
            _isLassoing = false;
            _lassoTarget = null;
            
            // Play Pop Disconnect
            PlaySound("pop_disconnect");
        }
    }

    private void PerformBlackHole()
    {
        GD.Print("[Player] Spawning Black Hole!");
        var bh = GD.Load<PackedScene>("res://scenes/effects/BlackHoleEffect.tscn");
        if (bh != null)
        {
            var instance = bh.Instantiate<BlackHoleEffect>();
            instance.Instigator = _player;
            if (_skillLevels.ContainsKey("Black Hole")) instance.SkillLevel = _skillLevels["Black Hole"];
            _player.GetParent()?.AddChild(instance);
            // Placed 5 units along the player's -Z axis, added to the parent first so the global
            // position applies in the tree.
            instance.GlobalPosition = _player.GlobalPosition + -_player.Basis.Z * 5.0f; // Place near front
        }
    }

    /// <summary>
    /// Pulse Step does not move the player directly. It launches the player with a slingshot
    /// velocity toward a point above the lasso indicator's target and marks both ends with vortices
    /// and portal effects.
    /// </summary>
    private void PerformPulseStep()
    {
        GD.Print("[Player] Pulse Step!");
        
        if (_player.LassoIndicator == null || !_player.LassoIndicator.HasTarget())
        {
            GD.Print("[Player] Pulse Step requires lasso target!");
            return;
        }
        
        var target = _player.LassoIndicator.GetCurrentTarget();
        if (target == null || !GodotObject.IsInstanceValid(target))
        {
            GD.Print("[Player] Invalid lasso target!");
            return;
        }
        
        // Spawn Departure Vortex at player position
        var vortexScene = GD.Load<PackedScene>("res://scenes/effects/PulseStepVortex.tscn");
        if (vortexScene != null)
        {
            var departureVortex = vortexScene.Instantiate<PulseStepVortex>();
            departureVortex.Instigator = _player;
            departureVortex.IsDeparture = true;
            if (_skillLevels.ContainsKey("Pulse Step")) departureVortex.SkillLevel = _skillLevels["Pulse Step"];
            _player.GetParent()?.AddChild(departureVortex);
            departureVortex.GlobalPosition = _player.GlobalPosition;
        }
        
        // Calculate launch point (20m above and slightly behind target)
        Vector3 targetPos = target.GlobalPosition;
        Vector3 upOffset = Vector3.Up * 20.0f;
        Vector3 forwardBehind = Vector3.Zero;
        
        // Place behind target relative to their facing
        if (target is Node3D targetNode)
        {
            forwardBehind = -targetNode.Basis.Z * 2.0f;
        }
        
        // Launch point is 20 units up on the world Y axis plus 2 units along the target's -Z axis
        // when the target is a Node3D.
        Vector3 teleportPos = targetPos + upOffset + forwardBehind;
        
        // Calculate Slingshot Velocity
        // Vector from Player to Launch Point
        Vector3 launchDir = (teleportPos - _player.GlobalPosition).Normalized();
        float dist = _player.GlobalPosition.DistanceTo(teleportPos);
        
        // Skill Level as Power/Mastery
        int level = _skillLevels.ContainsKey("Pulse Step") ? _skillLevels["Pulse Step"] : 1;
        
        // Base Speed: 150 + 20 per level
        float baseSpeed = 150.0f + (level - 1) * 20.0f;
        
        // Example at level 1 (speed 150): dist 30 gives 0.2 s and a velocity of 30*2/0.2 = 300.
        // Dist 600 clamps to 1.5 s, giving 800. Dist 5 clamps to 0.1 s, giving 100.
        float timeToHit = Mathf.Clamp(dist / baseSpeed, 0.1f, 1.5f); // Time in air
        
        Vector3 slingshotVel = launchDir * dist * 2.0f / timeToHit; // Power boost for fun
        
        // Teleport Effect at departure
        _player.SpawnPortalEffect(_player.GlobalPosition, new Color(0f, 0.8f, 1f, 1f));
        
        // Apply Slingshot to Player immediately
        _player.ApplySlingshotKnockback(slingshotVel, timeToHit);
        
        // Spawn Arrival Vortex at target
        var vortexScene2 = GD.Load<PackedScene>("res://scenes/effects/PulseStepVortex.tscn");
        if (vortexScene2 != null)
        {
            var arrivalVortex = vortexScene2.Instantiate<PulseStepVortex>();
            arrivalVortex.Instigator = _player;
            arrivalVortex.IsDeparture = false;
            if (_skillLevels.ContainsKey("Pulse Step")) arrivalVortex.SkillLevel = _skillLevels["Pulse Step"];
            _player.GetParent()?.AddChild(arrivalVortex);
            // The arrival vortex marks the target's own position, not the launch point 20 units
            // above it.
            arrivalVortex.GlobalPosition = targetPos;
        }
        
        // Teleport Effect at arrival
        _player.SpawnPortalEffect(targetPos, new Color(1f, 1f, 1f, 1f));
    }

    /// <summary>
    /// Spawns the nova 2 units ahead. It flies at 25 units per second toward the lasso indicator's
    /// target if one is valid, and along the player's -Z axis otherwise.
    /// </summary>
    private void PerformWhiteNova()
    {
        GD.Print("[Player] White Nova!");
        var nova = GD.Load<PackedScene>("res://scenes/effects/WhiteNovaProjectile.tscn");
        if (nova != null)
        {
            var instance = nova.Instantiate<WhiteNovaProjectile>();
            instance.Instigator = _player;
            if (_skillLevels.ContainsKey("White Nova")) instance.SkillLevel = _skillLevels["White Nova"];
            if (_player.LassoIndicator != null && _player.LassoIndicator.HasTarget())
            {
                instance.Target = _player.LassoIndicator.GetCurrentTarget();
            }
            _player.GetParent()?.AddChild(instance);
            instance.GlobalPosition = _player.GlobalPosition + -_player.Basis.Z * 2.0f;
            
            Vector3 dir = -_player.Basis.Z;
            if (instance.Target != null && GodotObject.IsInstanceValid(instance.Target))
            {
                dir = (instance.Target.GlobalPosition - instance.GlobalPosition).Normalized();
            }
            instance.LinearVelocity = dir * 25.0f;
        }
    }

    /// <summary>
    /// Moves the player onto the indicator's current target, independent of whether the lasso is
    /// attached, with a portal effect at each end.
    /// </summary>
    private void TeleportToLassoTarget()
    {
        if (_player.LassoIndicator != null && _player.LassoIndicator.HasTarget())
        {
             var target = _player.LassoIndicator.GetCurrentTarget();
             if (target != null && GodotObject.IsInstanceValid(target))
             {
                  // Effect at old pos
                  _player.SpawnPortalEffect(_player.GlobalPosition, new Color(1, 0.5f, 0.2f, 1)); // Orange
                  
                  // Move
                  _player.GlobalPosition = target.GlobalPosition;
                  // Velocity is zeroed so momentum from before the jump does not carry over to the
                  // new position.
                  _player.LinearVelocity = Vector3.Zero;
                  
                  // Effect at new pos
                  _player.SpawnPortalEffect(_player.GlobalPosition, new Color(0.2f, 0.8f, 1f, 1f)); // Blue
             }
        }
    }

    /// <summary>
    /// Each call creates a one-shot 3D audio player on the player. Autoplay starts it once it
    /// enters the tree, and it frees itself when playback finishes.
    /// </summary>
    private void PlaySound(string soundName) 
    {
        var audioPlayer = new AudioStreamPlayer3D();
        audioPlayer.Stream = GD.Load<AudioStream>($"res://assets/audio/{soundName}.mp3");
        audioPlayer.MaxDistance = 50.0f;
        audioPlayer.Autoplay = true;
        _player.AddChild(audioPlayer);
        audioPlayer.Finished += () => audioPlayer.QueueFree();
    }
}
