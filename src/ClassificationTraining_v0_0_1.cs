using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

/// <summary>
/// Classification AI Training Subject - Godot Built-in Version.
///
/// Task: 64x64 grayscale image → one-hot class vector.
/// Architecture: Dense 4096 → 128 → Conv2d (2×8×8 → 4×4×4, kernel 3, stride 2, padding 1) → Dense 64 → numClasses
/// Input: 4096 float values (1 grayscale channel × 64 × 64)
/// Output: one-hot vector over N classes
/// Loss: Cross-entropy
///
/// ENCAPSULATION: All data transformation and network configuration logic is here.
/// BrainCore receives only pure float arrays and has no knowledge of sample structure.
///
/// COMPATIBILITY: Godot 4.4 stable, .NET 8 ONLY
/// </summary>
[GlobalClass]
public partial class ClassificationTraining_v0_0_1 : Node
{
	public const string VERSION = "0.0.3";
	public const string MODEL_ID = "classification_cnn_v3";
	public const int IMAGE_WIDTH = 64;
	public const int IMAGE_HEIGHT = 64;
	public const int INPUT_SIZE = 64 * 64; // 4096
	public const float INITIAL_LEARNING_RATE = 0.01f;
	public const float MIN_LEARNING_RATE = 0.0001f;
	public const float LEARNING_RATE_DECAY = 0.9995f;
	public const float GRADIENT_CLIP = 5.0f;
	public const int AUTOSAVE_EVERY_STEPS = 100;
	public const int TRAIN_STEPS_PER_SAMPLE = 10; // Re-train on each sample N times for better convergence

	private const float EPS = 1e-7f;

	// ==================== ENCAPSULATED FUNCTIONS ====================

	/// <summary>
	/// Returns the network architecture specification for BrainCore.Initialize.
	/// </summary>
	public static object GetNetworkConfig(int numClasses)
		=> new
		{
			version = 1,
			inputLayers = 1,
			outputLayers = 1,
			layerCount = 3,
			layers = new object[]
			{
				new { type = "dense", inputSize = INPUT_SIZE, outputSize = 128, activation = "leaky_relu" },
				new
				{
					type = "conv2d",
					activation = "leaky_relu",
					inChannels = 2,
					outChannels = 4,
					kernelSize = 3,
					stride = 2,
					padding = 1,
					inHeight = 8,
					inWidth = 8,
					outHeight = 4,
					outWidth = 4
				},
				new { type = "dense", inputSize = 64, outputSize = numClasses, activation = "softmax" }
			}
		};

	/// <summary>
	/// Converts a grayscale image to normalized float array (0-1).
	/// Automatically resizes if image is not 64x64.
	/// </summary>
	public static float[] ImageToGrayscale(Image image)
	{
		// A null image yields 4096 zeros rather than throwing, so callers always get an input of
		// the expected size.
		if (image == null) return new float[INPUT_SIZE];

		// Resize if needed
		if (image.GetWidth() != IMAGE_WIDTH || image.GetHeight() != IMAGE_HEIGHT)
		{
			// Duplicate first so the resize never mutates the caller's image; the copy is scaled
			// bilinearly to 64x64 before sampling.
			image = (Image)image.Duplicate(false);
			image.Resize(IMAGE_WIDTH, IMAGE_HEIGHT, Image.Interpolation.Bilinear);
		}

		// Extract grayscale values
		float[] pixels = new float[INPUT_SIZE];
		// Row-major order, so pixel (x, y) lands at y * 64 + x; GrayscaleToImage relies on the
		// same layout to round-trip.
		int idx = 0;
		for (int y = 0; y < IMAGE_HEIGHT; y++)
		{
			for (int x = 0; x < IMAGE_WIDTH; x++)
			{
				Color pixel = image.GetPixel(x, y);
				// Use luminance formula
				float gray = 0.299f * pixel.R + 0.587f * pixel.G + 0.114f * pixel.B;
				pixels[idx++] = gray;
			}
		}

		return pixels;
	}

	/// <summary>
	/// Converts a Texture2D to grayscale float array.
	/// </summary>
	public static float[] TextureToGrayscale(Texture2D texture)
	{
		if (texture == null) return new float[INPUT_SIZE];
		Image image = texture.GetImage();
		return ImageToGrayscale(image);
	}

	/// <summary>
	/// Converts 4096-element float array back to a 64x64 grayscale Godot Image.
	/// Used for visualization.
	/// </summary>
	public static Image GrayscaleToImage(float[] pixels)
	{
		// L8 stores one 8-bit channel, so values outside 0-1 do not round-trip; pixels must hold
		// at least 4096 entries.
		Image image = Image.CreateEmpty(IMAGE_WIDTH, IMAGE_HEIGHT, false, Image.Format.L8);
		for (int y = 0; y < IMAGE_HEIGHT; y++)
		{
			for (int x = 0; x < IMAGE_WIDTH; x++)
			{
				int idx = y * IMAGE_WIDTH + x;
				float v = pixels[idx];
				image.SetPixel(x, y, new Color(v, v, v, 1.0f));
			}
		}
		return image;
	}

	/// <summary>
	/// Cross-entropy loss for one-hot encoded classification.
	/// Returns: (loss, gradient vector)
	/// Loss = -sum(target * log(output))  [only target class contributes]
	/// d_L/d_output = output - target  (combined with softmax backward)
	/// </summary>
	public static (float loss, float[] gradient) ComputeLossAndGradient(float[] output, float[] target)
	{
		float loss = 0.0f;
		float[] gradient = new float[output.Length];

		// Iterates over the shorter array; gradient entries past the target's length stay 0.
		for (int i = 0; i < output.Length && i < target.Length; i++)
		{
			// Clamping to [1e-7, 1 - 1e-7] keeps Log finite when softmax outputs exactly 0; the
			// gradient uses the clamped value too, so an output of 0 with target 0 gives a
			// gradient of 1e-7, not 0.
			float o = Mathf.Clamp(output[i], EPS, 1.0f - EPS);
			// Only entries above 0.5 add to the loss, so a soft or all-zero target contributes
			// nothing to the loss while still shaping the gradient.
			if (target[i] > 0.5f)
				loss -= Mathf.Log(o);
			gradient[i] = o - target[i]; // output - target (combined with softmax)
		}

		return (loss, gradient);
	}

	/// <summary>
	/// Clips gradient vector to prevent exploding gradients.
	/// </summary>
	public static void ClipGradient(float[] grad, float clipValue)
	{
		if (grad == null || grad.Length == 0) return;

		float norm = 0f;
		foreach (float g in grad) norm += g * g;
		norm = Mathf.Sqrt(norm);

		// Scales the whole vector by clip / norm, keeping its direction; e.g. grad (3, 4) has norm
		// 5, so with clip 2.5 it becomes (1.5, 2).
		if (norm > clipValue && norm > 0)
		{
			float scale = clipValue / norm;
			for (int i = 0; i < grad.Length; i++)
				grad[i] *= scale;
		}
	}

	/// <summary>
	/// Creates a one-hot target vector for the given class index.
	/// </summary>
	public static float[] OneHot(int classIndex, int numClasses)
	{
		float[] target = new float[numClasses];
		// An out-of-range index returns an all-zero vector instead of throwing.
		if (classIndex >= 0 && classIndex < numClasses)
			target[classIndex] = 1.0f;
		return target;
	}

	/// <summary>
	/// Gets the class name for display in visualization.
	/// </summary>
	public static string GetClassLabel(int classIndex, System.Collections.Generic.List<string> classNames)
	{
		// Unknown indices fall back to a generic label rather than throwing.
		if (classIndex >= 0 && classIndex < classNames.Count)
			return classNames[classIndex];
		return $"Class {classIndex}";
	}

	/// <summary>
	/// Fisher-Yates shuffle for training samples.
	/// </summary>
	public static void ShuffleSamples<T>(System.Collections.Generic.List<T> samples, System.Random random)
	{
		for (int i = samples.Count - 1; i > 0; i--)
		{
			// Next(i + 1) draws j from 0..i inclusive; including i itself keeps every permutation
			// equally likely.
			int j = random.Next(i + 1);
			(samples[i], samples[j]) = (samples[j], samples[i]);
		}
	}
}
