/*
 * Holds the settings for one biome as a plain set of properties with no behaviour of its own:
 * ground colour, a scene path to spawn, liquid look and forces, physics values for spawned bodies,
 * and flags for trees, fire and rocks.
 */
using Godot;
using System;

public class BiomeConfig
{
    public string Name { get; set; }
    public Color GroundColor { get; set; }
    public string SpawnScenePath { get; set; }
    /// <summary>
    /// Neither physics delegate has an initializer, so both stay null until assigned and invoking
    /// an unassigned one throws. Most other properties fall back to neutral defaults such as mass
    /// 1, gravity scale 1 and zero damping.
    /// </summary>
    public Action<RigidBody3D, float, Vector3> ApplyCustomPhysics { get; set; }
    
    // Fluid / Liquid Properties
    public string LiquidType { get; set; } = "none";
    public Color LiquidColor { get; set; } = new Color(0, 0, 0, 0);
    public float LiquidEmissionEnergy { get; set; } = 0f;
    public bool LiquidIsTransparent { get; set; } = true;
    
    // Asset Spawn Physics Properties
    public Vector3 SpawnScale { get; set; } = Vector3.One;
    public float SpawnGravityScale { get; set; } = 1.0f;
    public float SpawnLinearDamp { get; set; } = 0f;
    public float SpawnAngularDamp { get; set; } = 0f;
    public float SpawnMass { get; set; } = 1.0f;
    public Vector3 SpawnCenterOfMass { get; set; } = Vector3.Zero;
    public float SpawnBounciness { get; set; } = 0f;
    public float SpawnHeightOffset { get; set; } = 0f;
    
    // Environmental Continuous Physics Hook
    public Action<RigidBody3D, float, Vector3> ApplyEnvironmentPhysics { get; set; }
    public float LiquidPushForce { get; set; } = 0f;
    public float LiquidLinearDamp { get; set; } = 0f;
    public float LiquidAngularDamp { get; set; } = 0f;
    
    // Multiple Environmental Features Flags
    public bool HasTrees { get; set; } = false;
    public bool HasFire { get; set; } = false;
    public bool HasRocks { get; set; } = false;
}
