using Godot;

/// <summary>
/// A short blast that pushes a player away along the given direction and hurts it a little; it
/// frees itself once its flash has faded.
/// </summary>
public partial class KnockbackExplosion : Node3D
{
    private const float KnockbackSpeed = 15.0f;
    private const float Lifetime = 0.5f;

    private MeshInstance3D _flash;
    private float _age;

    public void Setup(Player target, float damage, Vector3 direction)
    {
        _flash = new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = 1.0f, Height = 2.0f },
            MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = new Color(1f, 0.5f, 0.1f, 0.8f),
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            },
        };
        AddChild(_flash);

        if (target != null && GodotObject.IsInstanceValid(target))
            target.ApplyCombatKnockback(direction.Normalized() * KnockbackSpeed * target.Mass, damage);
    }

    public override void _Process(double delta)
    {
        _age += (float)delta;
        if (_flash != null) _flash.Scale = Vector3.One * (1f + _age * 4f);
        if (_age >= Lifetime) QueueFree();
    }
}
