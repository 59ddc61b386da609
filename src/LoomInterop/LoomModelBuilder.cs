/*
 * Builds on Loom to carry out whole-model tasks: creating a dense network from layer sizes, saving
 * its JSON through Godot's FileAccess, loading it back, training, running a forward pass and
 * evaluating. Configurations are built as anonymous objects, serialized with System.Text.Json and
 * passed to the native calls as text. Replies are parsed with JsonDocument, and in the create,
 * save, load and forward paths a top-level "error" property becomes an exception. None of these
 * methods take or return a network handle, so whatever network they act on is kept inside the
 * native library between calls.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace LoomInterop
{
    /// <summary>
    /// Helper class for building, saving, and loading Loom models using the C shared library.
    /// </summary>
    public static class LoomModelBuilder
    {
        /// <summary>
        /// Creates a simple dense neural network and saves it to a file.
        /// </summary>
        public static string CreateAndSaveDenseNetwork(int[] layers, string[] activations, string savePath)
        {
            // Each entry of layers is one layer's output size, paired with the activation at the
            // same index; mismatched lengths are rejected before anything is built.
            if (layers.Length != activations.Length)
                throw new ArgumentException("layers and activations must have the same length");

            try
            {
                // Build layer configurations
                var layerConfigs = new object[layers.Length];
                for (int i = 0; i < layers.Length; i++)
                {
                    // A layer's input size is the previous layer's output size, and the first
                    // layer uses layers[0] for both, e.g. {4, 8, 2} gives 4→4, 4→8 and 8→2.
                    int inputSize = i == 0 ? layers[0] : layers[i - 1];
                    int outputSize = layers[i];
                    string activation = activations[i];

                    // System.Text.Json writes anonymous-type property names as declared, so type,
                    // input_size, output_size and activation are the exact keys the library
                    // receives.
                    layerConfigs[i] = new
                    {
                        type = "dense",
                        input_size = inputSize,
                        output_size = outputSize,
                        activation = activation
                    };

                    GD.Print($"[LoomModelBuilder] Layer {i}: {inputSize} -> {outputSize} ({activation})");
                }

                // Create network configuration
                var networkConfig = new
                {
                    batch_size = 1,
                    grid_rows = 1,
                    grid_cols = 1,
                    layers_per_cell = 1,
                    layers = layerConfigs
                };

                // The network is a single grid cell holding one layer per cell with batch size 1,
                // and every layer goes into the layers array.
                string configJson = System.Text.Json.JsonSerializer.Serialize(networkConfig);
                GD.Print($"[LoomModelBuilder] Creating network with config: {configJson}");

                // Create network using bindings
                string createResult = Loom.CreateLoomNetwork(configJson);
                
                // Check for errors in creation
                using (JsonDocument createDoc = JsonDocument.Parse(createResult))
                {
                    // A reply with a top-level "error" stops the build. A reply that is not valid
                    // JSON makes Parse throw, which the catch below logs and rethrows.
                    if (createDoc.RootElement.TryGetProperty("error", out var errorElement))
                    {
                        throw new Exception($"Failed to create network: {errorElement.GetString()}");
                    }
                }

                // The save uses the fixed id "network", and its reply gets the same "error" check
                // before anything is written.
                GD.Print("[LoomModelBuilder] Network created successfully");

                // Save to string
                string jsonString = Loom.LoomSaveModel("network");

                // Check save for errors
                using (JsonDocument saveDoc = JsonDocument.Parse(jsonString))
                {
                    if (saveDoc.RootElement.TryGetProperty("error", out var saveError))
                    {
                        throw new Exception($"Failed to save model: {saveError.GetString()}");
                    }
                }

                // Save to file
                using var file = FileAccess.Open(savePath, FileAccess.ModeFlags.Write);
                // Godot's FileAccess.Open returns null on failure, so the null check turns that
                // into an exception that the catch logs.
                if (file == null)
                {
                    throw new Exception($"Failed to open file for writing: {savePath}");
                }
                file.StoreString(jsonString);

                GD.Print($"[LoomModelBuilder] Model saved to {savePath}");
                GD.Print($"[LoomModelBuilder] File size: {jsonString.Length} bytes");

                return jsonString;
            }
            catch (Exception ex)
            {
                // Logs the exception type, message and stack, then rethrows unchanged.
                GD.PrintErr($"[LoomModelBuilder] CreateAndSaveDenseNetwork failed: {ex.GetType().Name}: {ex.Message}");
                GD.PrintErr($"[LoomModelBuilder] Stack: {ex.StackTrace}");
                throw;
            }
        }

        /// <summary>
        /// Creates and saves an MNIST-style network (784 -> 128 -> 10).
        /// </summary>
        public static string CreateMnistNetwork(string savePath = "res://models/loom_mnist.json")
        {
            GD.Print("[LoomModelBuilder] Creating MNIST network...");
            
            int[] layers = new[] { 784, 128, 10 };
            string[] activations = new[] { "relu", "relu", "softmax" };
            
            return CreateAndSaveDenseNetwork(layers, activations, savePath);
        }

        /// <summary>
        /// Trains the loaded network with the provided batches.
        /// </summary>
        public static string TrainNetwork(object[] batches, int epochs = 100, float learningRate = 0.01f, bool verbose = true)
        {
            try
            {
                // Batches are serialized as given, so each object's own property names become the
                // JSON keys.
                string batchesJson = System.Text.Json.JsonSerializer.Serialize(batches);
                // These keys stay PascalCase because the serializer keeps anonymous-type names
                // unchanged; only epochs, learning rate and verbosity come from the caller, the
                // rest are fixed here.
                var config = new { 
                    Epochs = epochs, 
                    LearningRate = learningRate, 
                    UseGPU = false, 
                    PrintEveryBatch = 0, 
                    GradientClip = 1.0, 
                    LossType = "mse", 
                    Verbose = verbose 
                };
                string configJson = System.Text.Json.JsonSerializer.Serialize(config);

                GD.Print($"[LoomModelBuilder] Training for {epochs} epochs with learning rate {learningRate}");
                string result = Loom.LoomTrain(batchesJson, configJson);

                // Parse and display results
                using (JsonDocument doc = JsonDocument.Parse(result))
                {
                    var root = doc.RootElement;
                    // The summary is printed only when the reply is a non-empty array whose first
                    // entry has LossHistory; in every case the raw reply is returned.
                    if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0)
                    {
                        var firstResult = root[0];
                        if (firstResult.TryGetProperty("LossHistory", out var lossHistory))
                        {
                            float firstLoss = lossHistory[0].GetSingle();
                            float finalLoss = firstResult.GetProperty("FinalLoss").GetSingle();
                            // Improvement is the loss drop as a percentage of the first loss, e.g.
                            // 0.50 → 0.10 gives (0.40 / 0.50) × 100 = 80.
                            float improvement = ((firstLoss - finalLoss) / firstLoss) * 100;
                            
                            GD.Print($"[LoomModelBuilder] Training complete!");
                            GD.Print($"[LoomModelBuilder] Initial Loss: {firstLoss:F6}");
                            GD.Print($"[LoomModelBuilder] Final Loss: {finalLoss:F6}");
                            GD.Print($"[LoomModelBuilder] Improvement: {improvement:F2}%");
                        }
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                GD.PrintErr($"[LoomModelBuilder] TrainNetwork failed: {ex.GetType().Name}: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Loads a model from a JSON file and initializes it.
        /// </summary>
        public static string LoadModelFromFile(string loadPath, string modelId = "loaded_model")
        {
            // Reads the whole file as text and hands it to the library under modelId; unlike the
            // other methods here, failures propagate without being logged first.
            using (FileAccess file = FileAccess.Open(loadPath, FileAccess.ModeFlags.Read))
            {
                if (file == null) throw new Exception($"Failed to open model file: {loadPath}");
                string content = file.GetAsText();
                
                GD.Print($"[LoomModelBuilder] Loading model from {loadPath} ({content.Length} bytes)");
                
                string createResult = Loom.LoomLoadModel(content, modelId);
                
                // Check for errors
                using (JsonDocument doc = JsonDocument.Parse(createResult))
                {
                    // A top-level "error" in the reply becomes an exception; otherwise the reply
                    // text is returned as is.
                    if (doc.RootElement.TryGetProperty("error", out var errorElement))
                    {
                        throw new Exception($"Failed to load model: {errorElement.GetString()}");
                    }
                }

                GD.Print("[LoomModelBuilder] Model loaded successfully");
                return createResult;
            }
        }

        /// <summary>
        /// Performs a forward pass through loaded network.
        /// </summary>
        public static float[] Forward(float[] inputs)
        {
            string resultJson = Loom.LoomForward(inputs);
            
            // A root that is neither an error object nor an array makes GetArrayLength throw
            // InvalidOperationException.
            using (JsonDocument doc = JsonDocument.Parse(resultJson))
            {
                var root = doc.RootElement;
                // The reply is an array of outputs, or an object that carries an "error".
                if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var errorElement))
                {
                    throw new Exception($"Forward pass failed: {errorElement.GetString()}");
                }

                // Extract output array from result
                float[] output = new float[root.GetArrayLength()];
                // Elements are read in order as 32-bit floats, e.g. "[0.2,0.8]" gives {0.2f,
                // 0.8f}.
                for (int i = 0; i < output.Length; i++)
                {
                    output[i] = root[i].GetSingle();
                }
                
                return output;
            }
        }

        /// <summary>
        /// Evaluates network performance with test data.
        /// </summary>
        public static string EvaluateNetwork(float[][] inputs, float[] expectedOutputs)
        {
            // Inputs become a JSON array of arrays, e.g. {{0,1},{1,0}} gives "[[0,1],[1,0]]", and
            // expected outputs a flat array; the reply is returned without parsing or an error
            // check.
            string inputsJson = System.Text.Json.JsonSerializer.Serialize(inputs);
            string expectedJson = System.Text.Json.JsonSerializer.Serialize(expectedOutputs);
            
            return Loom.LoomEvaluateNetwork(inputsJson, expectedJson);
        }
    }
}
