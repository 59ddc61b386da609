/*
 * A homing projectile built entirely in code: _Ready sets up physics, a collision sphere, visuals,
 * a lifetime timer and a flight sound, and _PhysicsProcess then steers it on each physics step.
 * Whichever comes first, contact with a body other than Instigator or the lifetime timer firing,
 * calls Explode. Explode spawns the explosion scene at the current position and frees the
 * projectile. The _hasExploded flag is the shared state that keeps these paths from exploding
 * twice and stops steering once set. SkillLevel must be assigned before the node enters the tree,
 * because _Ready reads it only once.
 */
using Godot;

public partial class WhiteNovaProjectile : RigidBody3D
{
    public int SkillLevel { get; set; } = 1;
    
    // Core visuals
    private MeshInstance3D _core;
    private GpuParticles3D _trail;
    
    // 属性
    public Node3D Instigator { get; set; }
    public Node3D Target { get; set; }
    private float _speed = 25.0f;
    private float _lifetime = 5.0f;
    private float _timer = 0f;
    private float _homingStrength = 15.0f; // 导弹追踪强度
    
    private bool _hasExploded = false; // Guard to prevent triple explosion

    public override void _Ready()
    {
        // 禁用重力
        GravityScale = 0;
        
        // 设置碰撞层 - 可以碰撞世界和物体
        CollisionLayer = 1;
        CollisionMask = 1; // 碰地面和其他物体
        
        // 设置连续碰撞检测避免穿透
        ContinuousCd = true;
        
        // 启用接触监测，使碰撞信号生效
        ContactMonitor = true;
        // BodyEntered only fires when ContactMonitor is on and at least one contact is reported;
        // one is enough because the first contact ends the flight.
        MaxContactsReported = 1;
        
        // Skill level scaling - 技能等级影响速度和追踪力
        _speed = 25f + (SkillLevel - 1) * 5f;
        _homingStrength = 15f + (SkillLevel - 1) * 3f;
        
        // 添加碰撞形状
        var collision = new CollisionShape3D();
        var sphereShape = new SphereShape3D();
        // This radius is smaller than the visible core radius of 0.8, so the glow overlaps
        // geometry slightly before a contact registers.
        sphereShape.Radius = 0.5f;
        collision.Shape = sphereShape;
        AddChild(collision);
        
        // 创建视觉组合
        CreateVisuals();
        
        // 连接碰撞信号
        BodyEntered += OnBodyEntered;
        
        // 生存时间后爆炸 - Only explode if not already exploded
        GetTree().CreateTimer(_lifetime).Timeout += () => {
            if (!_hasExploded) Explode();
        };
        
        // 播放飞行音效
        var flightAudio = new AudioStreamPlayer3D();
        flightAudio.Stream = GD.Load<AudioStream>("res://assets/audio/shooting_white_nova.mp3");
        flightAudio.VolumeDb = 0f;
        flightAudio.MaxDistance = 100f;
        AddChild(flightAudio);
        flightAudio.Play();
        
        GD.Print($"[WhiteNova] Projectile fired - Speed: {_speed}, Lifetime: {_lifetime}");
    }
    
    private void CreateVisuals()
    {
        // 1. 白色核心 - 纯白发光球体
        _core = new MeshInstance3D();
        var coreMesh = new SphereMesh();
        coreMesh.Radius = 0.8f;
        coreMesh.Height = 1.6f;
        _core.Mesh = coreMesh;
        
        var coreMaterial = new StandardMaterial3D();
        coreMaterial.AlbedoColor = new Color(1, 1, 1, 1);
        coreMaterial.EmissionEnabled = true;
        coreMaterial.Emission = new Color(1, 1, 1, 1);
        coreMaterial.EmissionEnergyMultiplier = 15f;
        coreMaterial.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
        _core.MaterialOverride = coreMaterial;
        AddChild(_core);
        
        // 添加核心脉动动画
        var tween = CreateTween();
        // SetLoops() with no count repeats forever, so the scale swings between 1.3 and 0.9 in a
        // 0.6 s cycle.
        tween.SetLoops();
        tween.TweenProperty(_core, "scale", Vector3.One * 1.3f, 0.3f).SetTrans(Tween.TransitionType.Sine);
        tween.TweenProperty(_core, "scale", Vector3.One * 0.9f, 0.3f).SetTrans(Tween.TransitionType.Sine);
        
        // 2. 白色粒子尾迹
        _trail = new GpuParticles3D();
        _trail.Emitting = true;
        _trail.Amount = 50;
        _trail.Lifetime = 0.5;
        _trail.Explosiveness = 0;
        
        var particleMaterial = new ParticleProcessMaterial();
        particleMaterial.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere;
        particleMaterial.EmissionSphereRadius = 0.3f;
        // Particles leave along +Z, which is behind the projectile because LookAt turns -Z toward
        // the flight direction.
        particleMaterial.Direction = new Vector3(0, 0, 1);
        particleMaterial.Spread = 20;
        particleMaterial.InitialVelocityMin = 2;
        particleMaterial.InitialVelocityMax = 5;
        particleMaterial.Gravity = Vector3.Zero;
        particleMaterial.ScaleMin = 0.2f;
        particleMaterial.ScaleMax = 0.4f;
        particleMaterial.Color = new Color(1, 1, 1, 0.8f);
        _trail.ProcessMaterial = particleMaterial;
        
        var trailMesh = new SphereMesh();
        trailMesh.Radius = 0.1f;
        trailMesh.Height = 0.2f;
        _trail.DrawPass1 = trailMesh;
        
        AddChild(_trail);
        
        // 3. 能量场圆环
        for (int i = 0; i < 2; i++) // Only 2 rings for clean look
        {
            var ring = new MeshInstance3D();
            var ringMesh = new TorusMesh();
            // Ring 0 spans 0.7 to 0.9 and ring 1 spans 0.9 to 1.1, so the rings meet at 0.9 and
            // sit just outside the core.
            ringMesh.InnerRadius = 0.7f + i * 0.2f;
            ringMesh.OuterRadius = 0.9f + i * 0.2f;
            ring.Mesh = ringMesh;
            
            var ringMaterial = new StandardMaterial3D();
            ringMaterial.AlbedoColor = new Color(1, 1, 1, 0.5f);
            ringMaterial.EmissionEnabled = true;
            ringMaterial.Emission = new Color(1f, 0.9f, 0.8f, 1); // Pale Gold/White
            ringMaterial.EmissionEnergyMultiplier = 10f;
            ringMaterial.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
            ringMaterial.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
            ring.MaterialOverride = ringMaterial;
            AddChild(ring);
            
            // 环旋转动画
            var ringTween = CreateTween();
            ringTween.SetLoops();
            
            // Even rings spin forward and odd rings spin backward, one full turn per second.
            float dir = (i % 2 == 0) ? 1 : -1;
            ringTween.TweenProperty(ring, "rotation:x", dir * Mathf.Pi * 2, 1.0f).SetTrans(Tween.TransitionType.Linear);
        }
    }
    
    public override void _PhysicsProcess(double delta)
    {
        _timer += (float)delta;
        
        // Skip movement logic if exploding
        if (_hasExploded) return;
        
        // 追踪目标
        Vector3 flightDirection;
        // IsInstanceValid stops the projectile from steering toward a target that has been freed.
        if (Target != null && IsInstanceValid(Target))
        {
            // If the target sits exactly at this position, Normalized yields a zero vector, so the
            // velocity becomes zero and the LookAt guard below is skipped.
            var toTarget = (Target.GlobalPosition - GlobalPosition).Normalized();
            ApplyCentralForce(toTarget * _homingStrength * Mass);
            flightDirection = toTarget;
        }
        else
        {
            // With no valid target, it keeps flying along its own -Z axis.
            flightDirection = -Basis.Z;
        }
        
        // 固定速度前进
        LinearVelocity = flightDirection * _speed;
        
        // 视觉朝向
        if (LinearVelocity.Length() > 0.1f)
        {
            // The 0.1 check keeps LookAt from aiming at the node's own position, which is a zero
            // direction.
            LookAt(GlobalPosition + LinearVelocity.Normalized(), Vector3.Up);
        }
    }
    
    private void OnBodyEntered(Node body)
    {
        if (_hasExploded) return;
        
        // Ignoring the shooter stops a projectile that spawns touching Instigator from exploding
        // at once.
        if (body == Instigator) return;
        
        GD.Print($"[WhiteNova] Hit {body.Name}!");
        Explode();
    }
    
    private void Explode()
    {
        // Both the collision handler and the timer can reach this point, so the first call wins.
        if (_hasExploded) return;
        _hasExploded = true;

        var explosionScene = GD.Load<PackedScene>("res://scenes/effects/WhiteNovaExplosion.tscn");
        if (explosionScene != null)
        {
            var explosion = explosionScene.Instantiate<WhiteNovaExplosion>();
            explosion.Instigator = Instigator;
            explosion.SkillLevel = SkillLevel; // 传递技能等级
            // The explosion is added as a sibling so it survives this node's QueueFree, and its
            // position is set after AddChild so the global transform applies inside the tree.
            GetParent()?.AddChild(explosion);
            explosion.GlobalPosition = GlobalPosition;
        }
        
        QueueFree();
    }
}
