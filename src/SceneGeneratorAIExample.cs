/*
 * Drives a SceneGeneratorAI from a Control. _Ready creates the generator as a child node,
 * subscribes to its training, load and generation events, and logs its state. The T, G, R and U
 * keys call the train, generate, reset and unlock handlers. Generated blocks become coloured box
 * meshes added to the current scene. Every handler uses _aiGenerator, so none may run before
 * _Ready.
 */
using Godot;
using System.Collections.Generic;

public partial class SceneGeneratorAIExample : Control
{
    private SceneGeneratorAI _aiGenerator;
    private Label _statusLabel;

    public override void _Ready()
    {
        _aiGenerator = new SceneGeneratorAI();
        // AddChild requires a Node, so the generator joins the scene tree under this Control.
        AddChild(_aiGenerator);

        // Handlers are attached only after AddChild, so this code does not see any event raised
        // while the generator enters the tree.
        _aiGenerator.TrainingProgress += OnTrainingProgress;
        _aiGenerator.ModelLoaded += OnModelLoaded;
        _aiGenerator.SceneGenerated += OnSceneGenerated;

        GD.Print("=== Scene Generator AI Example Ready ===");
        GD.Print($"Model loaded: {_aiGenerator.IsModelLoaded()}");
        GD.Print($"Training scenes: {_aiGenerator.GetTrainingSceneCount()}");
        GD.Print($"Available scenes: {string.Join(", ", _aiGenerator.GetAvailableSceneNames())}");
    }

    public void OnSceneUnlocked(string sceneName)
    {
        string path = $"res://assets/isocard/{sceneName}.json";
        // When the file is missing, the method logs the error and returns without changing the
        // training set.
        if (!FileAccess.FileExists(path))
        {
            GD.PrintErr($"Scene file not found: {path}");
            return;
        }
        GD.Print($"Adding unlocked scene: {sceneName}");
        _aiGenerator.AddUnlockedScene(path);
        GD.Print($"Total training scenes: {_aiGenerator.GetTrainingSceneCount()}");
    }

    public void OnTrainButtonPressed()
    {
        GD.Print("Starting training...");
        // Each press uses the same fixed values: 200 epochs at learning rate 0.1.
        int epochs = 200;
        float learningRate = 0.1f;
        _aiGenerator.TrainOnUnlockedScenes(epochs, learningRate);
    }

    /// <summary>
    /// numBlocks is 8 when omitted, as it is for the G key.
    /// </summary>
    public void OnGenerateSceneButtonPressed(string sceneName, int numBlocks = 8)
    {
        GD.Print($"Generating scene: {sceneName}");
        var blocks = _aiGenerator.GenerateScene(sceneName, numBlocks);
        SpawnBlocksInWorld(blocks);
    }

    public void OnGenerateFromTextButtonPressed(string text, int numBlocks = 8)
    {
        GD.Print($"Generating scene from text: '{text}'");
        var blocks = _aiGenerator.GenerateFromText(text, numBlocks);
        SpawnBlocksInWorld(blocks);
    }

    public void OnResetModelButtonPressed()
    {
        GD.Print("Resetting model...");
        _aiGenerator.ResetModel();
    }

    private void OnTrainingProgress(int epoch, float loss)
    {
        GD.Print($"Training progress - Epoch: {epoch}, Loss: {loss:F6}");
    }

    private void OnModelLoaded(bool success)
    {
        if (success)
            GD.Print("✓ Model loaded successfully!");
        else
            GD.Print("✗ Model failed to load");
    }

    private void OnSceneGenerated(string sceneName, int blockCount)
    {
        GD.Print($"✓ Scene '{sceneName}' generated with {blockCount} blocks");
    }

    private void SpawnBlocksInWorld(List<BlockData> blocks)
    {
        GD.Print($"Spawning {blocks.Count} blocks in world...");

        foreach (var block in blocks)
        {
            var mesh = new MeshInstance3D();
            var boxMesh = new BoxMesh();
            // BoxMesh is centred on its node, so the box spans Width, Height and Depth around
            // Position.
            boxMesh.Size = new Vector3(block.Width, block.Height, block.Depth);
            mesh.Mesh = boxMesh;

            // Position must hold at least three elements, or indexing throws.
            mesh.Position = new Vector3(block.Position[0], block.Position[1], block.Position[2]);
            // Rotation is converted from radians because RotationDegrees takes degrees. For
            // example, 1.5708 becomes about 90.
            mesh.RotationDegrees = new Vector3(
                Mathf.RadToDeg(block.Rotation[0]),
                Mathf.RadToDeg(block.Rotation[1]),
                Mathf.RadToDeg(block.Rotation[2]));

            var material = new StandardMaterial3D();
            // Each block gets a random opaque colour, so colours differ on every spawn.
            material.AlbedoColor = new Color(GD.Randf(), GD.Randf(), GD.Randf(), 1.0f);
            mesh.MaterialOverride = material;

            // Meshes go under the current scene root, not under this Control. GetTree needs this
            // node to be in the tree.
            GetTree().CurrentScene.AddChild(mesh);
            GD.Print($"  Spawned: {block.Name} at ({block.Position[0]:F2}, {block.Position[1]:F2}, {block.Position[2]:F2})");
        }
    }

    public override void _Input(InputEvent @event)
    {
        // Only key-down events act. Godot also marks held-key echo events as pressed, so holding a
        // key repeats its action.
        if (@event is InputEventKey keyEvent && keyEvent.Pressed)
        {
            // G always generates "table" and U always unlocks "stair_case".
            if (keyEvent.Keycode == Key.T)
                OnTrainButtonPressed();
            else if (keyEvent.Keycode == Key.G)
                OnGenerateSceneButtonPressed("table");
            else if (keyEvent.Keycode == Key.R)
                OnResetModelButtonPressed();
            else if (keyEvent.Keycode == Key.U)
                OnSceneUnlocked("stair_case");
        }
    }
}
