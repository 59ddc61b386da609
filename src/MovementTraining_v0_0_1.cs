using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

/// <summary>
/// Movement Training Subject - Manages AI training for the AI Cube.
///
/// ENCAPSULATION: This Godot layer owns:
///   - Network topology (GetNetworkConfig)
///   - Input data preparation (PrepareInput)
///   - Teacher signal generation (GenerateTrainingSample)
///   - Action application to RigidBody3D (ApplyAction)
///
/// BrainCore receives only pure float arrays and has no knowledge of game structure.
///
/// Architecture: 7 inputs → Dense(32) → ReLU → Dense(16) → ReLU → Dense(4) → Softmax
/// Actions: 0=Right(X+), 1=Left(X-), 2=Forward(Z+), 3=Backward(Z-)
///
/// COMPATIBILITY: Godot 4.4 stable, .NET 8 ONLY
/// </summary>
[GlobalClass]
public partial class MovementTraining_v0_0_1 : Node
{
	public const string VERSION = "0.0.1";
	public const string MODEL_ID = "cube_driver_v1";
	public const int OUTPUTS = 4;
	public const float LEARNING_RATE = 0.01f;
	public const int BATCH_SIZE = 64;
	public const int SAMPLE_EVERY_FRAMES = 2;
	public const int AUTOSAVE_EVERY_STEPS = 300;
	public const int PRETRAIN_SAMPLES = 256;
	public const int PRETRAIN_EPOCHS = 12;

	// ==================== ENCAPSULATED FUNCTIONS ====================

	/// <summary>
	/// Returns the network architecture specification for BrainCore.Initialize.
	/// </summary>
	public static object GetNetworkConfig() => new
	{
		version = 1,
		inputLayers = 1,
		outputLayers = 1,
		layerCount = 3,
		layers = new[]
		{
			new { type = "dense", inputs = 7, outputs = 32, activation = "relu" },
			new { type = "dense", inputs = 32, outputs = 16, activation = "relu" },
			new { type = "dense", inputs = 16, outputs = 4, activation = "softmax" }
		}
	};

	/// <summary>
	/// Generates a training sample using a teacher (dominant-axis heuristic).
	/// Uses player position and cube velocity as input state.
	/// </summary>
	public static (float[] input, int teacherAction) GenerateTrainingSample(Random random)
	{
		// Simulate player position relative to cube
		float playerX = ((float)random.NextDouble() - 0.5f) * 12.0f;
		// Relative offsets span -6 to 6, so dividing by 6 below maps them onto -1 to 1 without
		// clipping.
		float playerZ = ((float)random.NextDouble() - 0.5f) * 12.0f;

		// Simulate cube velocity
		float cubeVelX = ((float)random.NextDouble() - 0.5f) * 2.0f;
		float cubeVelZ = ((float)random.NextDouble() - 0.5f) * 2.0f;

		// Optional energy/noise signal
		float cubeEnergy = (float)random.NextDouble() * 2.0f - 0.5f;
		// Vertical velocity spans -5 to 5, so dividing by 5 gives the full -1 to 1 range.
		float cubeVelY = ((float)random.NextDouble() - 0.5f) * 10.0f;

		// Normalized positions
		float normDx = Mathf.Clamp(playerX / 6.0f, -1.0f, 1.0f);
		float normDz = Mathf.Clamp(playerZ / 6.0f, -1.0f, 1.0f);

		// Feature order and scaling here must stay aligned with PrepareInput, since the network
		// trained on these samples is then fed PrepareInput vectors.
		float[] input = new float[]
		{
			normDx,                         // relative X
			normDz,                         // relative Z
			Mathf.Clamp(cubeVelX * 0.5f, -1.0f, 1.0f), // velocity X
			Mathf.Clamp(cubeVelZ * 0.5f, -1.0f, 1.0f), // velocity Z
			Mathf.Clamp(cubeEnergy, -1.0f, 1.0f),      // energy
			Mathf.Clamp(cubeVelY / 5.0f, -1.0f, 1.0f), // vertical velocity
			1.0f                                         // bias
		};

		// Teacher action: chase player along the dominant axis
		int teacherAction = GetTeacherAction(normDx, normDz);
		// The teacher sees only the position features; velocity, energy and vertical inputs vary
		// randomly and carry no signal for the label.
		return (input, teacherAction);
	}

	/// <summary>
	/// Generates a batch of training samples using the teacher.
	/// </summary>
	public static List<(float[] input, int teacherAction)> GenerateBatch(int numSamples)
	{
		var samples = new List<(float[], int)>();
		// A fresh unseeded Random per call makes batches non-reproducible across calls.
		var random = new Random();

		for (int i = 0; i < numSamples; i++)
		{
			samples.Add(GenerateTrainingSample(random));
		}

		return samples;
	}

	/// <summary>
	/// Prepares normalized input vector from game state.
	/// This is the public API for inference — callers provide raw game values.
	/// </summary>
	public static float[] PrepareInput(Vector3 playerPos, Vector3 cubePos, Vector3 cubeVel)
	{
		// Offsets are player minus cube, so a positive X means the player is on the cube's X+
		// side, matching action 0.
		float dx = playerPos.X - cubePos.X;
		float dz = playerPos.Z - cubePos.Z;
		float dy = playerPos.Y - cubePos.Y;

		// Normalized input (7 features)
		return new float[]
		{
			Mathf.Clamp(dx / 6.0f, -1.0f, 1.0f),         // X distance (normalized)
			Mathf.Clamp(dz / 6.0f, -1.0f, 1.0f),         // Z distance (normalized)
			Mathf.Clamp(cubeVel.X * 0.02f, -1.0f, 1.0f), // active cube velocity X
			Mathf.Clamp(cubeVel.Z * 0.02f, -1.0f, 1.0f), // active cube velocity Z
			Mathf.Clamp(dy, -1.0f, 1.0f),                // Y height difference
			Mathf.Clamp(cubeVel.Y / 50.0f, -1.0f, 1.0f), // Y velocity (normalized)
			1.0f                                           // bias
		};
	}

	/// <summary>
	/// Applies a discrete action to a RigidBody3D by directly setting its velocity vector.
	/// </summary>
	public static void ApplyAction(int action, RigidBody3D aiCube, Vector3 playerPos, Vector3 cubePos, float speedXZ = 15.0f)
	{
		if (aiCube == null || !GodotObject.IsInstanceValid(aiCube)) return;

		float targetVelX = 0.0f;
		float targetVelZ = 0.0f;

		// Any action outside 0-3 leaves X and Z target velocity at zero, braking horizontal
		// motion.
		switch (action)
		{
			case 0: targetVelX = speedXZ;  targetVelZ = 0.0f;       break;
			case 1: targetVelX = -speedXZ; targetVelZ = 0.0f;       break;
			case 2: targetVelX = 0.0f;     targetVelZ = speedXZ;    break;
			case 3: targetVelX = 0.0f;     targetVelZ = -speedXZ;   break;
		}

		// Follow the player vertically to mimic the simulated teacher physics
		Vector3 currentVel = aiCube.LinearVelocity;
		float dy = playerPos.Y - cubePos.Y;
		float targetVelY = currentVel.Y;

		// A 0.2 dead zone leaves vertical velocity untouched when heights nearly match, letting
		// gravity act.
		if (Mathf.Abs(dy) > 0.2f)
		{
			// Proportional pull with velocity damping; e.g. dy = 1 and Y velocity 2 gives 4 - 2 =
			// 2, clamped to -8..8.
			targetVelY = Mathf.Clamp(dy * 4.0f - (currentVel.Y * 1.0f), -8.0f, 8.0f);
		}

		// Create target velocity vector (preserve or set Y velocity to match gravity/vertical follow)
		Vector3 finalVelocity = new Vector3(targetVelX, targetVelY, targetVelZ);

		// Smoothly blend current velocity with the target (simulating acceleration/friction)
		aiCube.LinearVelocity = aiCube.LinearVelocity.Lerp(finalVelocity, 0.5f);
	}

	/// <summary>
	/// Returns human-readable label for an action index.
	/// </summary>
	public static string GetActionLabel(int action) => action switch
	{
		0 => "Right (X+)",
		1 => "Left (X-)",
		2 => "Forward (Z+)",
		3 => "Backward (Z-)",
		_ => "Unknown"
	};

	// ==================== PRIVATE TEACHER LOGIC ====================

	/// <summary>
	/// Teacher decides which axis action best pushes cube toward player.
	/// Picks the dominant axis (X or Z) — single axis only, no diagonal.
	/// This matches the exclusive action space [Right, Left, Forward, Backward].
	/// </summary>
	private static int GetTeacherAction(float dx, float dz)
	{
		float absDx = Mathf.Abs(dx);
		float absDz = Mathf.Abs(dz);

		// Pick dominant axis
		if (absDx >= absDz)
			return dx > 0 ? 0 : 1; // Right or Left
		else
			return dz > 0 ? 2 : 3; // Forward or Backward
	}
}
