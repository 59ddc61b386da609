using Godot;
using System;
using LoomInterop;

/// <summary>
/// Build and save Loom Dense network for testing
/// Run this once to create a trained model, then load it in Loading.cs for inference
/// </summary>
public partial class BuildLoomModel : Node
{
    /// <summary>
    /// Builds the model at startup; on success the app quits, on failure the error is logged and
    /// the scene keeps running.
    /// </summary>
    public override void _Ready()
    {
        GD.Print("=== Building Loom Dense Network Model ===");
        
        try
        {
            // Create MNIST-style network
            string testPath = LoomModelBuilder.CreateMnistNetwork("res://models/loom_mnist.json");
            
            GD.Print("✅ Model created and saved successfully!");
            GD.Print("Model can now be loaded in Loading.cs for testing");

            // Quit the application to prevent the game from starting
            GetTree().Quit();
        }
        catch (Exception e)
        {
            GD.PrintErr("❌ Failed to build model: " + e.Message);
            GD.PrintErr("Stack: " + e.StackTrace);
        }
    }
}
