/*
 * Maps integer biome ids 0 to 6 to BiomeConfig entries that pair ground and liquid looks with
 * physics settings for the spawned body and for the liquid. Each entry has an ApplyCustomPhysics
 * delegate that takes the body, its mass and a direction vector, and Crystal, Jelly and Organic
 * also have ApplyEnvironmentPhysics. Most forces and torques are multiplied by mass, so the
 * resulting acceleration stays the same whatever SpawnMass is. Several delegates read a Vector3
 * "planet_center" metadata entry from the body, so that entry must be set before they run.
 */
using Godot;
using System.Collections.Generic;

public static class BiomeRegistry
{
    /// <summary>
    /// Only the keys 0 to 6 exist, so any other id is missing from the table; readonly fixes the
    /// field but not the dictionary's contents.
    /// </summary>
    public static readonly Dictionary<int, BiomeConfig> BiomeConfigs = new Dictionary<int, BiomeConfig>
    {
        { 0, new BiomeConfig {
            Name = "Water",
            GroundColor = new Color("#017efcff"),
            LiquidType = "water",
            LiquidColor = new Color(0.05f, 0.3f, 0.6f, 0.4f), // Transparent blue
            LiquidIsTransparent = true,
            LiquidPushForce = -5.0f,
            LiquidLinearDamp = 1.5f,
            LiquidAngularDamp = 1.5f,
            SpawnScenePath = "res://scenes/ship_small.tscn",
            SpawnScale = new Vector3(1, 1, 1),
            SpawnGravityScale = 1.0f,
            SpawnLinearDamp = 2.0f,
            SpawnAngularDamp = 5.0f,
            SpawnCenterOfMass = new Vector3(0, -0.3f, 0),
            HasRocks = true,
            HasTrees = true,
            ApplyCustomPhysics = (body, mass, awayVec) => {
                // Basis.Z is the body's local +Z axis in world space, so the drive follows the
                // hull's current heading.
                var forward = body.GlobalTransform.Basis.Z;
                float driveForce = mass * 50.0f;
                body.ApplyCentralForce(forward * driveForce);
                // Each torque component is uniform in about -0.025 to 0.025 and is not scaled by
                // mass, which gives a small random wobble on every call.
                var steering = new Vector3(
                    (GD.Randf() - 0.5f) * 0.05f,
                    (GD.Randf() - 0.5f) * 0.05f,
                    (GD.Randf() - 0.5f) * 0.05f
                );
                body.ApplyTorque(steering);
            }
        }},
        { 1, new BiomeConfig {
            Name = "Lava",
            GroundColor = new Color("#ff8033"),
            LiquidType = "lava",
            LiquidColor = new Color(1.0f, 0.3f, 0.05f, 0.7f), // Thicker orange lava
            LiquidEmissionEnergy = 2.5f,
            LiquidIsTransparent = true,
            LiquidPushForce = 8.0f, // Strong bounce
            LiquidLinearDamp = 2.5f,
            LiquidAngularDamp = 2.5f,
            SpawnScenePath = "res://scenes/boulder.tscn",
            SpawnScale = new Vector3(1, 1, 1),
            SpawnGravityScale = 1.5f, // Heavy gravity
            SpawnLinearDamp = 0.5f, // High friction on ground
            SpawnAngularDamp = 0.5f,
            SpawnMass = 50.0f,
            SpawnBounciness = 0.6f, // Bouncy
            HasFire = true,
            HasTrees = true,
            ApplyCustomPhysics = (body, mass, awayVec) => {
                // awayVec is used as the local up direction for both rolling and hopping.
                var up = awayVec;
                // Crossing up with Right gives a direction along the surface, but when up is
                // nearly parallel to Right the result is near zero (squared length under 0.01), so
                // Forward is used instead.
                var tangent = up.Cross(Vector3.Right);
                if (tangent.LengthSquared() < 0.01f)
                    tangent = up.Cross(Vector3.Forward);
                tangent = tangent.Normalized();
                float time = (float)Time.GetTicksMsec() / 1000f;
                float rollSpeed = 0.5f;
                // Rotating the tangent about up by time times 0.5 radians turns the roll direction
                // a full circle every 2π/0.5, about 12.6 seconds, so the boulder wanders instead
                // of rolling one way.
                tangent = tangent.Rotated(up, time * rollSpeed);
                float rollForce = mass * 30.0f;
                body.ApplyCentralForce(tangent * rollForce);
                // With a 1.5 percent chance per call the boulder hops: an upward force of 800
                // times mass plus a random torque with each component between -25 and 25 times
                // mass.
                if (GD.Randf() < 0.015f)
                {
                    float jumpForce = mass * 800.0f;
                    body.ApplyCentralForce(up * jumpForce);
                    body.ApplyTorque(
                        new Vector3(GD.Randf() - 0.5f, GD.Randf() - 0.5f, GD.Randf() - 0.5f) * mass * 50f
                    );
                }
            }
        }},
        { 2, new BiomeConfig {
            Name = "Grass",
            GroundColor = new Color("#4dcc4d"),
            LiquidType = "none",
            SpawnScenePath = "res://scenes/ute.tscn",
            SpawnScale = new Vector3(2, 2, 2),
            SpawnGravityScale = 3.0f, // Keep it on the ground
            SpawnLinearDamp = 1.0f,
            SpawnAngularDamp = 5.0f,
            SpawnMass = 200.0f, // Heavier
            SpawnCenterOfMass = new Vector3(0, -0.4f, 0),
            HasTrees = true,
            ApplyCustomPhysics = (body, mass, awayVec) => {
                // Uses the same forward drive as Water along local +Z but at 60 times mass, with
                // no steering noise.
                var forward = body.GlobalTransform.Basis.Z;
                float driveForce = mass * 60.0f;
                body.ApplyCentralForce(forward * driveForce);
            }
        }},
        { 3, new BiomeConfig {
            Name = "Ice",
            GroundColor = new Color("#aaddff"),
            LiquidType = "none",
            SpawnScenePath = "res://scenes/sled.tscn",
            SpawnScale = new Vector3(5, 5, 5),
            SpawnGravityScale = 2.0f,
            SpawnLinearDamp = 0.1f, // Slippery
            SpawnAngularDamp = 1.0f,
            SpawnMass = 20.0f, // Very light
            SpawnCenterOfMass = new Vector3(0, -0.4f, 0),
            HasTrees = true,
            ApplyCustomPhysics = (body, mass, awayVec) => {
                var forward = body.GlobalTransform.Basis.Z;
                // Half the Grass drive, working against only 0.1 linear damping in this entry.
                float driveForce = mass * 30.0f;
                body.ApplyCentralForce(forward * driveForce);
            }
        }},
        { 4, new BiomeConfig {
            Name = "Crystal",
            GroundColor = new Color("#db9dffff"),
            LiquidType = "none",
            SpawnScenePath = "res://scenes/crystal.tscn",
            SpawnScale = new Vector3(5, 5, 5),
            SpawnGravityScale = 2.0f,
            SpawnLinearDamp = 0.5f,
            SpawnAngularDamp = 2.0f,
            SpawnMass = 50.0f,
            SpawnCenterOfMass = new Vector3(0, -0.4f, 0),
            SpawnHeightOffset = 20.0f,
            HasTrees = true,
            ApplyCustomPhysics = (body, mass, awayVec) => {
                var forward = body.GlobalTransform.Basis.Z;
                float driveForce = mass * 60.0f;
                body.ApplyCentralForce(forward * driveForce);
            },
            ApplyEnvironmentPhysics = (body, mass, awayVec) => {
                // The pulse period is 1/0.5 = 2 seconds and pulseT runs from 0 to 1; squaring it
                // keeps t near zero for longer, for example pulseT 0.5 gives t 0.25.
                float time = (float)Time.GetTicksMsec() / 1000f;
                float pulseSpeed = 0.5f;
                float pulseT = (Mathf.Sin(time * pulseSpeed * 2 * Mathf.Pi) + 1f) / 2f;
                float t = pulseT * pulseT;
                // Needs the body's "planet_center" metadata. The pull points toward that point and
                // peaks at 50 times mass when t is 1.
                var planetCenter = (Vector3)body.GetMeta("planet_center");
                var towardsCenter = (planetCenter - body.GlobalPosition).Normalized();
                float attractionForce = mass * 50.0f * t;
                body.ApplyCentralForce(towardsCenter * attractionForce);
                // The wiggle starts only once t passes 0.5 (pulseT above about 0.71) and scales
                // with t minus 0.5, so it ramps from zero to at most 1 times mass per axis at the
                // pulse peak.
                if (t > 0.5f)
                {
                    var wiggleTorque = new Vector3(
                        Mathf.Sin(time * 3f),
                        Mathf.Cos(time * 2.5f),
                        Mathf.Sin(time * 4f)
                    ) * mass * 2f * (t - 0.5f);
                    body.ApplyTorque(wiggleTorque);
                }
            }
        }},
        { 5, new BiomeConfig {
            Name = "Jelly",
            GroundColor = new Color("#800080"),
            LiquidType = "water",
            LiquidColor = new Color(0.5f, 0f, 0.5f, 0.6f),
            LiquidPushForce = 0f,
            SpawnScenePath = "res://scenes/grapes.tscn",
            SpawnScale = new Vector3(40, 40, 40),
            SpawnGravityScale = 0.5f,
            SpawnLinearDamp = 1.0f,
            SpawnAngularDamp = 1.0f,
            SpawnMass = 20.0f,
            SpawnCenterOfMass = new Vector3(0, -0.4f, 0),
            HasTrees = true,
            ApplyCustomPhysics = (body, mass, awayVec) => {
                // awayVec pushes outward at 8 times mass, and the wobble term swings between -2
                // and 2 times mass, so the net outward push stays between 6 and 10 times mass.
                float outwardForce = mass * 8.0f; // Stronger push
                body.ApplyCentralForce(awayVec * outwardForce);
                float time = (float)Time.GetTicksMsec() / 1000f;
                // Adding the instance id to the sine's phase puts each body's wobble out of step
                // with the others.
                float wobbleForce = Mathf.Sin(time * 2f + (float)body.GetInstanceId()) * mass * 2f;
                body.ApplyCentralForce(awayVec * wobbleForce);
            },
            ApplyEnvironmentPhysics = (body, mass, awayVec) => {
                var planetCenter = (Vector3)body.GetMeta("planet_center");
                var pos = body.GlobalPosition - planetCenter;
                // Up crossed with the offset from the planet centre points around the world Y
                // axis, so every jelly body is driven around the planet in the same sense; on the
                // Y axis through the centre the cross product is zero and no roll force acts.
                var surfaceTangent = Vector3.Up.Cross(pos).Normalized();
                float globalRollForce = mass * 125.0f;
                body.ApplyCentralForce(surfaceTangent * globalRollForce);
                float gravityForce = mass * 5.0f;
                body.ApplyCentralForce(-pos.Normalized() * gravityForce);
                var velocity = body.LinearVelocity;
                float dampingStrength = 15.0f;
                // Damping of 15 times mass per unit of velocity opposes the 125 times mass roll,
                // so with only these forces the tangential speed levels off near 125/15, about
                // 8.3.
                body.ApplyCentralForce(-velocity * dampingStrength * mass);
            }
        }},
        { 6, new BiomeConfig {
            Name = "Organic",
            GroundColor = new Color("#098566ff"),
            LiquidType = "slime",
            LiquidColor = new Color("#098566ff"),
            LiquidPushForce = 2.0f,
            LiquidLinearDamp = 5.0f,
            LiquidAngularDamp = 5.0f,
            SpawnScenePath = "res://scenes/organic.tscn",
            SpawnScale = new Vector3(1.5f, 1.5f, 1.5f),
            SpawnGravityScale = 0.0f,
            SpawnLinearDamp = 2.0f,
            SpawnAngularDamp = 2.0f,
            SpawnMass = 10.0f,
            SpawnCenterOfMass = Vector3.Zero,
            HasTrees = true,
            ApplyCustomPhysics = (body, mass, awayVec) => {
                // SpawnGravityScale is zero, so this spring sets the radius instead: it gives 10
                // times mass per unit of distance from radius 120, so at radius 110 it pushes
                // outward with 100 times mass and at 130 inward by the same amount.
                var planetCenter = (Vector3)body.GetMeta("planet_center");
                var pos = body.GlobalPosition - planetCenter;
                float currentRadius = pos.Length();
                var upDir = pos.Normalized();
                float safeRadius = 120.0f;
                float pushUp = safeRadius - currentRadius;
                body.ApplyCentralForce(upDir * pushUp * mass * 10f);
                // Unlike the other biomes, this drive uses local -Z as forward.
                var forward = -body.GlobalTransform.Basis.Z;
                body.ApplyCentralForce(forward * mass * 30.0f);
                // A random twist fires on about 2 percent of calls, and a forward impulse of 50
                // times mass fires on about 0.5 percent.
                if (GD.Randf() < 0.02f)
                {
                    var twist = new Vector3(
                        GD.Randf() - 0.5f,
                        GD.Randf() - 0.5f,
                        GD.Randf() - 0.5f
                    ) * mass * 20f;
                    body.ApplyTorque(twist);
                }
                if (GD.Randf() < 0.005f)
                {
                    body.ApplyCentralImpulse(forward * mass * 50f);
                }
            },
            ApplyEnvironmentPhysics = (body, mass, awayVec) => {
                float time = (float)Time.GetTicksMsec() / 1000f;
                float cycleTime = 8.0f;
                // tPhase is the position within an 8 second cycle, from 0 to 1. For example, at 2
                // s it is 0.25, which gives t of 1 and a full pull of 50 times mass against
                // awayVec.
                float tPhase = (time % cycleTime) / cycleTime;
                if (tPhase < 0.5f)
                {
                    float t = Mathf.Sin(tPhase * Mathf.Pi * 2);
                    float pullForce = mass * 50.0f * t;
                    body.ApplyCentralForce(-awayVec * pullForce);
                }
                else
                {
                    // In the second half the sine starts again from zero, so at 6 s (tPhase 0.75)
                    // the push along awayVec peaks at 30 times mass.
                    float t = Mathf.Sin((tPhase - 0.5f) * Mathf.Pi * 2);
                    float pushForce = mass * 30.0f * t;
                    body.ApplyCentralForce(awayVec * pushForce);
                }
            }
        }}
    };
}
