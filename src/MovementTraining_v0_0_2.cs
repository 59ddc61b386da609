/*
 * Supplies the static parts of a small supervised movement model: a layer description, random
 * training samples labelled by a rule-based teacher, conversion of live positions into a
 * seven-value input, and conversion of an action index back into cube velocity. The teacher index
 * can become a target through OneHot, and ComputeLossAndGradient compares that target with the
 * network output. ClipGradient can then bound the resulting gradient. No instance state is kept,
 * so each method works only on its arguments and the constants.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class MovementTraining_v0_0_2 : Node
{
    public const string VERSION = "0.0.2";
    public const string MODEL_ID = "cube_driver_step_v2";

    public const int OUTPUTS = 4;
    public const int INPUTS = 7;
    public const float INITIAL_LEARNING_RATE = 0.015f;
    public const float MIN_LEARNING_RATE = 0.0005f;
    /// <summary>
    /// Multiplied repeatedly, 0.015 reaches the 0.0005 floor after about 17,000 multiplications by
    /// 0.9998.
    /// </summary>
    public const float LEARNING_RATE_DECAY = 0.9998f;
    public const float GRADIENT_CLIP = 1.0f;
    public const int AUTOSAVE_EVERY_STEPS = 300;
    public const int TARGET_DELAY = 1;

    public const int PRETRAIN_STEPS = 12000;

    public const int SAMPLE_ROTATE_EVERY = 10;
    public const int INFERENCE_SETTLING_STEPS = 3;

    private const float EPS = 1e-7f;

    /// <summary>
    /// The layer sizes chain: 7 inputs go to 24 through a ReLU dense layer, then to a 32-unit LSTM,
    /// then to 4 softmax outputs.
    /// </summary>
    public static object GetNetworkConfig()
    {
        return new 
        {
            config_version = 1,
            batch_size = 1,
            sequence_length = 1,
            layer_count = 3,
            hidden_layers = new object[] 
            {
                new { type = "dense", input = INPUTS, output = 24, activation = "relu" },
                new { type = "lstm", input = 24, hidden = 32, layers = 1, activation = "tanh" },
                new { type = "dense", input = 32, output = OUTPUTS, activation = "softmax" }
            }
        };
    }

    /// <summary>
    /// Raw dx and dz fall in [-6, 6), so dividing by 6 gives values within [-1, 1] before the
    /// clamp. vx and vz scaled by 0.7 stay within about ±0.525, and dy/4 stays within ±0.75. The
    /// last element is a constant 1.
    /// </summary>
    public static (float[] input, int teacherAction) GenerateTrainingSample(Random random)
    {
        float dx = ((float)random.NextDouble() - 0.5f) * 12f;
        float dz = ((float)random.NextDouble() - 0.5f) * 12f;
        float vx = ((float)random.NextDouble() - 0.5f) * 1.5f;
        float vz = ((float)random.NextDouble() - 0.5f) * 1.5f;
        float vy = ((float)random.NextDouble() * 1.5f - 0.75f); 
        float dy = ((float)random.NextDouble() - 0.5f) * 6f;

        float norm_dx = Mathf.Clamp(dx / 6.0f, -1f, 1f);
        float norm_dz = Mathf.Clamp(dz / 6.0f, -1f, 1f);

        var input = new float[INPUTS]
        {
            norm_dx,
            norm_dz,
            Mathf.Clamp(vx * 0.7f, -1f, 1f),
            Mathf.Clamp(vz * 0.7f, -1f, 1f),
            Mathf.Clamp(vy, -1f, 1f),
            Mathf.Clamp(dy / 4.0f, -1f, 1f),
            1.0f
        };

        int teacherAction = GetTeacherAction(norm_dx, norm_dz);

        return (input, teacherAction);
    }

    /// <summary>
    /// Random is created without a seed, so each call yields a different batch. A count of zero or
    /// less returns an empty list.
    /// </summary>
    public static List<(float[] input, int teacherAction)> GenerateBatch(int numSamples)
    {
        var batch = new List<(float[] input, int teacherAction)>();
        var random = new Random();
        
        for (int i = 0; i < numSamples; i++)
        {
            batch.Add(GenerateTrainingSample(random));
        }
        
        return batch;
    }

    /// <summary>
    /// Horizontal gaps saturate beyond 7 units, so a player 3.5 units along +X gives 0.5. A
    /// velocity of 10 gives 0.3. The height gap is not scaled, so any gap over 1 clamps to ±1.
    /// </summary>
    public static float[] PrepareInput(Vector3 playerPos, Vector3 cubePos, Vector3 cubeVel)
    {
        float dx = (playerPos.X - cubePos.X) / 7.0f;
        float dz = (playerPos.Z - cubePos.Z) / 7.0f; 
        float dy = playerPos.Y - cubePos.Y;

        return new float[]
        {
            Mathf.Clamp(dx, -1f, 1f),
            Mathf.Clamp(dz, -1f, 1f),
            Mathf.Clamp(cubeVel.X * 0.03f, -1f, 1f),
            Mathf.Clamp(cubeVel.Z * 0.03f, -1f, 1f),
            Mathf.Clamp(dy, -1f, 1f),
            Mathf.Clamp(cubeVel.Y / 50f, -1f, 1f),
            1.0f
        };
    }

    /// <summary>
    /// Actions 0 to 3 each drive one horizontal axis. Any other value leaves both horizontal
    /// targets at 0, so the lerp slows the cube horizontally.
    /// </summary>
    public static void ApplyAction(int action, RigidBody3D aiCube, Vector3 playerPos, Vector3 cubePos, float speedXZ = 12.0f)
    {
        if (aiCube == null || !GodotObject.IsInstanceValid(aiCube)) return;

        float vx = 0f;
        float vz = 0f;
        
        switch (action)
        {
            case 0: vx = speedXZ; break;
            case 1: vx = -speedXZ; break;
            case 2: vz = speedXZ; break;
            case 3: vz = -speedXZ; break;
        }

        var currentVel = aiCube.LinearVelocity;

        float dy = playerPos.Y - cubePos.Y;
        float vy = currentVel.Y;
        float jumpBoost = 4.0f; 

        // Only correct vertical velocity if the height difference to the player is significant.
        if (Mathf.Abs(dy) > 0.2f) 
        {
            // Use a proportional gain and a weak damping on velocity to reach player altitude
            vy = Mathf.Clamp((dy * jumpBoost) - (currentVel.Y * 0.8f), -8.0f, 8.0f);
        }

        var targetVel = new Vector3(vx, vy, vz);
        
        // Each call covers 55% of the gap, so a horizontal speed of 0 with a target of 12 becomes
        // 6.6.
        aiCube.LinearVelocity = currentVel.Lerp(targetVel, 0.55f);
    }

    public static string GetActionLabel(int action)
    {
        return action switch
        {
            0 => "Right (X+)",
            1 => "Left (X-)",
            2 => "Forward (Z+)",
            3 => "Backward (Z-)",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// An index outside 0 to 3 yields an all-zero vector.
    /// </summary>
    public static float[] OneHot(int action)
    {
        var grad = new float[OUTPUTS];
        if (action >= 0 && action < OUTPUTS)
            grad[action] = 1.0f;
        return grad;
    }

    /// <summary>
    /// Only entries whose target exceeds 0.5 add -log, and clamping to EPS caps each term near
    /// 16.1. The gradient p - t is the softmax cross-entropy gradient with respect to the logits.
    /// For output [0.7, 0.1, 0.1, 0.1] and target index 0, the loss is about 0.357 and the gradient
    /// is [-0.3, 0.1, 0.1, 0.1].
    /// </summary>
    public static (float loss, float[] gradient) ComputeLossAndGradient(float[] output, float[] target)
    {
        float loss = 0;
        float[] grad = new float[OUTPUTS];
        
        for (int i = 0; i < OUTPUTS && i < output.Length; i++)
        {
            float safeOut = Mathf.Clamp(output[i], EPS, 1.0f - EPS);
            if (target[i] > 0.5f)
            {
                loss -= Mathf.Log(safeOut);
            }
            grad[i] = safeOut - target[i];
        }

        return (loss, grad);
    }

    /// <summary>
    /// Rescales the gradient in place by its L2 norm, so [3, 4] with a clip of 1 becomes [0.6,
    /// 0.8].
    /// </summary>
    public static void ClipGradient(float[] grad, float clipValue)
    {
        if (grad == null || grad.Length == 0) return;
        
        float magnitude = 0f;
        foreach (float g in grad)
        {
            magnitude += g * g;
        }
        magnitude = Mathf.Sqrt(magnitude);
        
        if (magnitude > clipValue && magnitude > 0f)
        {
            float ratio = clipValue / magnitude;
            for (int i = 0; i < grad.Length; i++)
            {
                grad[i] *= ratio;
            }
        }
    }

    /// <summary>
    /// The larger absolute axis wins, and ties go to X. For example, dx = 0.4 and dz = -0.6 give 3,
    /// while dx = dz = 0 gives 1.
    /// </summary>
    private static int GetTeacherAction(float dx, float dz)
    {
        float absX = Mathf.Abs(dx);
        float absZ = Mathf.Abs(dz);
        
        if (absX >= absZ)
        {
            return dx > 0f ? 0 : 1;
        }
        else
        {
            return dz > 0f ? 2 : 3;
        }
    }
}
