using Godot;
using System;
using System.Globalization;
using System.Linq;

/// <summary>
/// The player body, for the human and for every AI agent: a rigid body that builds its own
/// PlayerVisuals, collision and PlayerActions. A user-controlled player moves under the keys (W/S
/// or the touch joystick to move, A/D to turn); an agent moves under its Input* values when a
/// remote player possesses it, and otherwise AIManager drives it through its LoomTrainer.
/// </summary>
public partial class Player : RigidBody3D
{
    private const float MoveForce = 40.0f;
    private const float TurnSpeed = 2.5f;
    private const float UpAlignRate = 5.0f;
    private const float KnockbackStunSeconds = 0.5f;
    private const float BoostMultiplier = 2.0f;

    private readonly PlayerVisuals _visuals;
    private readonly PlayerActions _actions;
    private LoomTrainer _trainer;
    private float _stunTime;
    private bool _isViewerMode;
    private Transform3D? _checkpoint;
    private int _coins;

    private PacketPeerUdp _possessionPeer;
    private string _possessedUUID;

    public bool IsUserControlled { get; set; }
    public bool IsInsidePlanet { get; set; }
    public bool IsPossessing => _possessionPeer != null;
    /// <summary>The user's player is in combat mode while its touch UI's combat toggle (M) is on; an
    /// agent follows SetCombatMode.</summary>
    public bool IsCombatMode => IsUserControlled && MobileTouchUI != null ? MobileTouchUI.IsCombatMode() : _combatMode;
    private bool _combatMode;
    public string PlayerUUID { get; } = Guid.NewGuid().ToString();
    public int PlayerIndex { get; set; }
    public Vector3 CurrentPlanetCenter { get; private set; }
    public Vector3I CurrentGridPosition { get; private set; }
    public float SwarmInfection { get; private set; }
    public Weapons Weapons { get; private set; }
    public MobileTouchUI MobileTouchUI { get; set; }
    public LassoTargetIndicator LassoIndicator { get; set; }
    public PhysicalLasso PhysicalLasso { get; set; }
    public Shatter ShatterEffect { get; set; }

    /// <summary>Input from a remote player possessing this agent (AIManager.ApplyPossessionInput).</summary>
    public float InputForward { get; set; }
    public float InputRotation { get; set; }
    public bool InputJump { get; set; }
    public bool InputCrouch { get; set; }
    public bool InputLasso { get; set; }
    public bool InputShoot { get; set; }
    public bool InputBoost { get; set; }
    public bool InputTeleport { get; set; }

    public event Action OnTrainingCompleted;

    public Player()
    {
        Mass = 1.0f;
        LinearDamp = 1.0f;
        AngularDamp = 4.0f;
        ContactMonitor = true;
        MaxContactsReported = 4;
        // The planets' pull (Planet.ApplyPlanetGravity) is the player's gravity in the open world.
        GravityScale = 0f;

        var shape = new CollisionShape3D { Name = "CollisionShape3D", Shape = new SphereShape3D { Radius = 0.5f } };
        AddChild(shape);

        _visuals = new PlayerVisuals { Name = "PlayerVisuals" };
        AddChild(_visuals);
        _visuals.Initialize(false);

        _actions = new PlayerActions(this);
        BodyEntered += _actions.OnBodyEntered;

        AddToGroup("player");
        AddToGroup("gravity_target");
    }

    /// <summary>Joins the player to the touch UI and weapons (the planet manager and camera are the
    /// callers' own: gravity comes from the planets' areas and Home moves the camera).</summary>
    public void Setup(PlanetManager planetManager, MobileTouchUI mobileTouchUI, Weapons weapons, Camera3D camera)
    {
        if (mobileTouchUI != null) MobileTouchUI = mobileTouchUI;
        Weapons = weapons;
        _actions.LoadCombatMappings();
        ApplyVisuals();
    }

    /// <summary>What the shop equips shows on the player at once.</summary>
    public override void _EnterTree() => Global.OnEquippedItemsChanged += ApplyVisuals;
    public override void _ExitTree() => Global.OnEquippedItemsChanged -= ApplyVisuals;

    // ── Movement ────────────────────────────────────────────────────────────
    public override void _PhysicsProcess(double delta)
    {
        float dt = (float)delta;
        UpdatePlanetAndGrid();
        AlignUp(dt);

        if (_stunTime > 0)
        {
            _stunTime -= dt;
        }
        else if (!IsPossessing)
        {
            var (forward, turn) = ReadLocomotion();
            if (turn != 0) RotateObjectLocal(Vector3.Up, -turn * TurnSpeed * dt);
            if (forward != 0) ApplyCentralForce(-Basis.Z * forward * MoveForce * Mass * (_actions.IsBoosting ? BoostMultiplier : 1f));
        }

        _actions.HandleActions(delta);
        if (IsPossessing) SendPossessionInput();
    }

    /// <summary>Forward (-1..1) and turn (-1..1, positive to the right) from whoever drives this body.</summary>
    private (float forward, float turn) ReadLocomotion()
    {
        if (IsUserControlled)
        {
            float forward = (Input.IsKeyPressed(Key.W) ? 1 : 0) - (Input.IsKeyPressed(Key.S) ? 1 : 0);
            float turn = (Input.IsKeyPressed(Key.D) ? 1 : 0) - (Input.IsKeyPressed(Key.A) ? 1 : 0);
            if (MobileTouchUI != null)
            {
                Vector2 stick = MobileTouchUI.GetMovementInput();
                if (stick.LengthSquared() > 0.0001f) { forward = -stick.Y; turn = stick.X; }
            }
            return (forward, turn);
        }
        return (InputForward, InputRotation);
    }

    private void UpdatePlanetAndGrid()
    {
        Vector3 pos = GlobalPosition;
        CurrentGridPosition = new Vector3I(
            Mathf.FloorToInt(pos.X / Global.GridSpacing),
            Mathf.FloorToInt(pos.Y / Global.GridSpacing),
            Mathf.FloorToInt(pos.Z / Global.GridSpacing));
        Vector3 best = Vector3.Zero;
        float bestDistance = float.MaxValue;
        foreach (var cell in Global.PlanetsGrid.Values)
            foreach (var planet in cell)
            {
                float d = planet.Position.DistanceSquaredTo(pos);
                if (d < bestDistance) { bestDistance = d; best = planet.Position; }
            }
        CurrentPlanetCenter = _isViewerMode ? Vector3.Zero : best;
    }

    /// <summary>Turns the body so its up axis points away from the planet it stands on.</summary>
    private void AlignUp(float dt)
    {
        Vector3 up = CurrentPlanetCenter == Vector3.Zero ? Vector3.Up : (GlobalPosition - CurrentPlanetCenter).Normalized();
        Vector3 current = GlobalBasis.Y.Normalized();
        Vector3 axis = current.Cross(up);
        float angle = current.AngleTo(up);
        if (axis.LengthSquared() < 1e-8f || angle < 1e-4f) return;
        GlobalRotate(axis.Normalized(), Mathf.Min(angle, angle * UpAlignRate * dt));
    }

    // ── State the game sets ─────────────────────────────────────────────────
    public void SetCombatMode(bool enabled)
    {
        _combatMode = enabled;
        _visuals.SetCombatGlow(enabled);
    }

    /// <summary>A viewer scene has no planets: the player falls under the world's gravity there.</summary>
    public void SetViewerMode(bool enabled)
    {
        _isViewerMode = enabled;
        GravityScale = enabled ? 1f : 0f;
    }

    public void TeleportTo(Vector3 position)
    {
        GlobalPosition = position;
        LinearVelocity = Vector3.Zero;
        AngularVelocity = Vector3.Zero;
        Sleeping = false;
    }

    public void SetPlanetCheckpoint() => _checkpoint = GlobalTransform;

    public void TeleportToCheckpoint()
    {
        if (_checkpoint is not Transform3D checkpoint) return;
        GlobalTransform = checkpoint;
        LinearVelocity = Vector3.Zero;
        AngularVelocity = Vector3.Zero;
    }

    /// <summary>A colour per player index: index 0 (the human) and each agent get their own hue.</summary>
    public Color GetPlayerColor() => Color.FromHsv(PlayerIndex * 0.61803f % 1f, 0.75f, 0.95f);

    public void ReloadCombatSkills() => _actions.LoadCombatMappings();
    public void ResetSwarmInfection() => SwarmInfection = 0f;
    public void AddCoin() => _coins++;
    public int GetCoinCount() => _coins;

    // ── Visuals: handed on to PlayerVisuals and Home ────────────────────────
    public void SetBodyColor(Color color) => _visuals.SetBodyColor(color);
    public void SetBoostTrailEmitting(bool emitting) => _visuals.SetBoostTrailEmitting(emitting);
    public void SetCometMode(bool active) => _visuals.SetCometMode(active);
    public void SetLaserActive(bool active, Node3D target) => _visuals.SetLaserActive(active, target);
    public void SetLaserColor(Color color) => _visuals.SetLaserColor(color);
    public void Shatter() => _visuals.Shatter();

    /// <summary>Shows the items Global holds as equipped (the shop's ids, or the defaults "Standard" and "None").</summary>
    public void ApplyVisuals()
    {
        _visuals.SetSkinEffect(VisualName(Global.EquippedSkin));
        string attachment = VisualName(Global.EquippedAttachment);
        if (attachment == "None") _visuals.ClearAttachments(); else _visuals.SetAttachment(attachment);
        _visuals.SetTrail(VisualName(Global.EquippedTrail));
    }

    /// <summary>The name PlayerVisuals takes for a shop item id, as the shop's previews name them:
    /// "skin_magma" is "Magma", "attach_devil_wings" "DevilWings", "attach_phones" "Headphones".</summary>
    private static string VisualName(string id) => id == "attach_phones" ? "Headphones"
        : string.Concat(id[(id.IndexOf('_') + 1)..].Split('_').Select(w => char.ToUpperInvariant(w[0]) + w[1..]));

    public void SpawnPortalEffect(Vector3 position, Color color)
    {
        for (Node n = GetParent(); n != null; n = n.GetParent())
            if (n is Home home) { home.SpawnPortalEffect(position, color); return; }
    }

    // ── Knockback ───────────────────────────────────────────────────────────
    /// <summary>Pushes the body and stops its own locomotion for a moment; an agent's
    /// DestructibleObject takes the damage.</summary>
    public void ApplyCombatKnockback(Vector3 force, float damage)
    {
        Sleeping = false;
        ApplyCentralImpulse(force);
        _stunTime = Mathf.Max(_stunTime, KnockbackStunSeconds);
        if (damage > 0) GetNodeOrNull<DestructibleObject>("DestructibleObject")?.OnLaserHit(damage);
    }

    public void ApplySlingshotKnockback(Vector3 velocity, float seconds)
    {
        Sleeping = false;
        LinearVelocity = velocity;
        _stunTime = Mathf.Max(_stunTime, seconds);
    }

    // ── AI ──────────────────────────────────────────────────────────────────
    public void SetupAI()
    {
        if (_trainer != null) return;
        _trainer = new LoomTrainer();
        AddChild(_trainer);
        _trainer.InitializeMovementTrainer_v0_0_1();
        _trainer.OnTrainingCompleted += () => OnTrainingCompleted?.Invoke();
        _trainer.CreateNetwork();
    }

    public void Train(int numSamples)
    {
        if (_trainer == null) SetupAI();
        _trainer.TrainSynthetic(numSamples);
    }

    // ── Possession of an agent on another program ───────────────────────────
    public void StartPossession(string host, int udpPort, string uuid)
    {
        StopPossession();
        _possessionPeer = new PacketPeerUdp();
        _possessionPeer.ConnectToHost(host, udpPort);
        _possessedUUID = uuid;
        GD.Print($"[Player] Possessing {uuid} on {host}:{udpPort}");
    }

    public void StopPossession()
    {
        _possessionPeer?.Close();
        _possessionPeer = null;
        _possessedUUID = null;
    }

    /// <summary>Sends this player's input as the line Global's possession server reads:
    /// I;uuid;forward;right;rotation;jump;crouch;lasso;shoot;boost;teleport;combat</summary>
    private void SendPossessionInput()
    {
        var (forward, turn) = IsUserControlled ? ReadLocomotion() : (InputForward, InputRotation);
        string B(bool b) => b ? "1" : "0";
        string line = string.Join(";", "I", _possessedUUID,
            forward.ToString(CultureInfo.InvariantCulture), "0", turn.ToString(CultureInfo.InvariantCulture),
            B(_actions.CheckInput("JUMP")), B(_actions.CheckInput("CROUCH")), B(_actions.CheckInput("LASSO")),
            B(_actions.CheckInput("FIRE")), B(_actions.CheckInput("BOOST")), B(_actions.CheckInput("DASH")), B(IsCombatMode));
        _possessionPeer.PutPacket(line.ToUtf8Buffer());
    }
}
