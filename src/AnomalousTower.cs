/*
 * A frozen rigid body that, on its first laser hit, tells its direct parent Planet to turn hostile
 * toward the shooting player; any later hits are ignored.
 */
using Godot;

public partial class AnomalousTower : RigidBody3D
{
    private bool _hasTriggeredSwarm = false;

    public override void _Ready()
    {
        AddToGroup("anomalous_towers");
        AddToGroup("lasso_target");
        // Ensure it doesn't fall or move
        Freeze = true;
    }

    public void OnLaserHit(Player player)
    {
        if (_hasTriggeredSwarm) return;

        GD.Print("[AnomalousTower] Hit by laser! Triggering swarm...");
        _hasTriggeredSwarm = true;

        // Only the immediate parent is checked, so a Planet higher up the tree is not found.
        if (GetParent() is Planet planet)
        {
            planet.ActivateHostileMode(player);
        }
        else
        {
            GD.PrintErr("[AnomalousTower] Could not find parent Planet to trigger swarm!");
        }
    }
}
