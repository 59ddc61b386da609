using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using System.Threading.Tasks;
using LoomInterop;

public partial class SceneGeneratorAI : Node
{
	/// <summary>
	/// SaveModel writes this file and InitializeOrLoadModel and LoadModel read it at start;
	/// ResetModel deletes it so that a fresh network is built.
	/// </summary>
	private const string MODEL_SAVE_PATH = "user://scene_gen_model.json";
	/// <summary>
	/// CreateNewModel expects this layer config to hold a "layers" array whose entries each have
	/// input_size, output_size and activation, and it passes the whole text to Loom unchanged.
	/// </summary>
	private const string MODEL_CONFIG_PATH = "res://assets/ai/scene_gen_0_0_1.json";
	/// <summary>
	/// Must equal the number of SceneVocab entries (indices 0 to 12); together with
	/// BLOCK_PARAM_SIZE it gives a network input width of 13 + 9 = 22.
	/// </summary>
	private const int VOCAB_SIZE = 13;
	private const int BLOCK_PARAM_SIZE = 9; // pos(3) + rot(3) + size(3)
	private const int MAX_BLOCKS = 15;
	
	/// <summary>
	/// Gates SaveModel, training and both network generation paths; it becomes true only after Loom
	/// returns no "error" on create or load, or through SetModelLoaded.
	/// </summary>
	private bool _isModelLoaded = false;
	/// <summary>
	/// Grows with each AddUnlockedScene call and has no de-duplication, so adding the same file
	/// twice doubles its share of training; only ResetModel clears it.
	/// </summary>
	private List<SceneData> _trainingScenes = new List<SceneData>();
	private string _currentModelJson = "";
	/// <summary>
	/// Must be set through SetSkipAutoInit before the node enters the tree, because _Ready reads it
	/// only once.
	/// </summary>
	private bool _skipAutoInit = false;
	/// <summary>
	/// When true, GenerateScene returns random blocks instead of running the network;
	/// GenerateFromText does not check it.
	/// </summary>
	private bool _fallbackMode = false;

	/// <summary>
	/// Only TryFetchOnlineSceneJsonAsync sets this, and it clears it first; it stays set if the
	/// meta arrived but the later download failed, so a null scene can come with non-null meta.
	/// </summary>
	private RemoteSceneMeta _lastFetchedMeta;

	// SCENES_BASE_URL points the online scene source at another server (the stand-in on this machine).
	private static readonly string SceneDataBaseUrl = System.Environment.GetEnvironmentVariable("SCENES_BASE_URL") ?? "https://scenes.example";

	/// <summary>
	/// Must return JSON that deserializes into RemoteSceneMeta, whose Data field points at the
	/// scene file either as an absolute URL or as a path appended to the base URL.
	/// </summary>
	private static readonly string RandomSceneEndpoint = SceneDataBaseUrl + "/api/scenes/random";

	/// <summary>
	/// One static client shared by every instance and reused for both the meta request and the
	/// scene request.
	/// </summary>
	private static readonly System.Net.Http.HttpClient HttpClient = new System.Net.Http.HttpClient();

	/// <summary>
	/// Runs when the node enters the scene tree; shared-instance setups call SetSkipAutoInit(true)
	/// first and then manage loading themselves, for example through SetModelLoaded.
	/// </summary>
	public override void _Ready()
	{
		if (_skipAutoInit)
		{
			GD.Print("[SceneGeneratorAI] Skipping auto-init (shared instance mode)");
			return;
		}

		GD.Print("=== SceneGeneratorAI Initialized ===");
		InitializeOrLoadModel();
	}

	public void SetSkipAutoInit(bool skip)
	{
		_skipAutoInit = skip;
	}

	public void SetModelLoaded(bool loaded)
	{
		_isModelLoaded = loaded;
	}

	public void SetFallbackMode(bool enabled)
	{
		_fallbackMode = enabled;
	}

	public void ClearLastFetchedMeta()
	{
		_lastFetchedMeta = null;
	}

	public RemoteSceneMeta GetLastFetchedMeta()
	{
		return _lastFetchedMeta;
	}

	// Signals for progress updates
	[Signal]
	public delegate void TrainingProgressEventHandler(int epoch, float loss);

	/// <summary>
	/// CreateNewModel and LoadModel emit this with the outcome; a failed LoadModel falls back to
	/// CreateNewModel, so a listener receives the result of that second attempt.
	/// </summary>
	[Signal]
	public delegate void ModelLoadedEventHandler(bool success);

	/// <summary>
	/// Only the network path of GenerateScene raises this; fallback random blocks and
	/// GenerateFromText do not.
	/// </summary>
	[Signal]
	public delegate void SceneGeneratedEventHandler(string sceneName, int blockCount);
	
	/// <summary>
	/// Keys are compared case-sensitively with scene file names minus extension, so a training file
	/// must be named like tower.json to be used; the values are the one-hot positions set by
	/// EncodeSceneType.
	/// </summary>
	private static readonly Dictionary<string, int> SceneVocab = new Dictionary<string, int>
	{
		{ "archway", 0 }, { "bridge", 1 }, { "chair", 2 }, { "domino", 3 }, { "maze", 4 },
		{ "pyramid", 5 }, { "ramp", 6 }, { "seesaw", 7 }, { "shelf", 8 }, { "simple_house", 9 },
		{ "stair_case", 10 }, { "table", 11 }, { "tower", 12 }
	};

	/// <summary>
	/// A saved file takes priority over the bundled config; if loading it fails, LoadModel itself
	/// falls back to building a new network.
	/// </summary>
	public void InitializeOrLoadModel()
	{
		// Check if we have a local model first
		if (FileAccess.FileExists(MODEL_SAVE_PATH))
		{
			GD.Print("Found saved model at user://scene_gen_model.json");
			LoadModel();
		}
		else
		{
			GD.Print("No saved model found. Creating new neural network...");
			CreateNewModel();
		}
	}

	private void CreateNewModel()
	{
		try
		{
			// A missing config throws into the catch below, which emits ModelLoaded(false) instead
			// of letting the exception escape.
			if (!FileAccess.FileExists(MODEL_CONFIG_PATH))
			{
				throw new Exception($"Model config not found at {MODEL_CONFIG_PATH}");
			}
			
			using (var file = FileAccess.Open(MODEL_CONFIG_PATH, FileAccess.ModeFlags.Read))
			{
				if (file == null)
				{
					throw new Exception($"Failed to open config file: {FileAccess.GetOpenError()}");
				}
				
				string configJson = file.GetAsText();
				GD.Print($"[SceneGeneratorAI] Building network from {MODEL_CONFIG_PATH}");
				
				// Debug: Print architecture from JSON
				using (JsonDocument configDoc = JsonDocument.Parse(configJson))
				{
					// This pass only logs the layers, but a layer missing any of the three
					// properties makes GetProperty throw, and that aborts creation before Loom is
					// called.
					if (configDoc.RootElement.TryGetProperty("layers", out JsonElement layers))
					{
						GD.Print("[SceneGeneratorAI] Network Architecture:");
						int layerNum = 0;
						foreach (var layer in layers.EnumerateArray())
						{
							int inSize = layer.GetProperty("input_size").GetInt32();
							int outSize = layer.GetProperty("output_size").GetInt32();
							string activation = layer.GetProperty("activation").GetString();
							GD.Print($"  Layer {layerNum}: {inSize} → {outSize} ({activation})");
							layerNum++;
						}
					}
				}
				
				// Use LoomInterop to create network from config string
				string result = LoomInterop.Loom.CreateLoomNetwork(configJson);

				// Loom reports failure by returning a JSON object with an "error" field rather
				// than by throwing, so each Loom result in this class is parsed and checked this
				// way.
				using (JsonDocument doc = JsonDocument.Parse(result))
				{
					if (doc.RootElement.TryGetProperty("error", out JsonElement errorElement))
					{
						throw new Exception($"Failed to create Loom network: {errorElement.GetString()}");
					}
				}

				_isModelLoaded = true;
				GD.Print("✓ Network created and weights initialized!");
				EmitSignal(SignalName.ModelLoaded, true);
			}
		}
		catch (Exception ex)
		{
			GD.PrintErr($"[SceneGeneratorAI] Error creating Loom network: {ex.Message}");
			_isModelLoaded = false;
			EmitSignal(SignalName.ModelLoaded, false);
		}
	}

	/// <summary>
	/// Returns true only when Loom accepts the saved text; on any failure it calls CreateNewModel
	/// and returns false, even if the fresh network was then built.
	/// </summary>
	public bool LoadModel()
	{
		try
		{
			using (var file = FileAccess.Open(MODEL_SAVE_PATH, FileAccess.ModeFlags.Read))
			{
				if (file == null)
				{
					GD.PrintErr($"Failed to open model file: {FileAccess.GetOpenError()}");
					CreateNewModel();
					return false;
				}
				
				string saved = file.GetAsText();
				_currentModelJson = saved;
				GD.Print($"[SceneGeneratorAI] Loading saved model from {MODEL_SAVE_PATH}");
				
				// Use Loom's LoadModel
				string result = LoomInterop.Loom.LoomLoadModel(saved, "scene_generator");
				
				using (JsonDocument doc = JsonDocument.Parse(result))
				{
					if (doc.RootElement.TryGetProperty("error", out JsonElement errorElement))
					{
						throw new Exception($"Failed to load Loom model: {errorElement.GetString()}");
					}
				}
				
				_isModelLoaded = true;
				GD.Print("✓ Model loaded successfully!");
				EmitSignal(SignalName.ModelLoaded, true);
				return true;
			}
		}
		catch (Exception ex)
		{
			GD.PrintErr($"[SceneGeneratorAI] Error loading model: {ex.Message}");
			CreateNewModel(); // Fallback to new model
			return false;
		}
	}

	/// <summary>
	/// Asks Loom to serialize the network named "scene_generator" and writes that JSON string
	/// verbatim; LoadModel later passes the same string back to LoomLoadModel.
	/// </summary>
	public bool SaveModel()
	{
		if (!_isModelLoaded)
		{
			GD.PrintErr("[SceneGeneratorAI] No model to save!");
			return false;
		}

		try
		{
			GD.Print($"[SceneGeneratorAI] Saving model to {MODEL_SAVE_PATH}...");
			
			// Use Loom's SaveModel
			string result = LoomInterop.Loom.LoomSaveModel("scene_generator");
			
			using (JsonDocument doc = JsonDocument.Parse(result))
			{
				if (doc.RootElement.TryGetProperty("error", out JsonElement errorElement))
				{
					throw new Exception($"Failed to save Loom model: {errorElement.GetString()}");
				}
			}
			
			_currentModelJson = result;
			
			// Write mode replaces any earlier save file.
			using (var file = FileAccess.Open(MODEL_SAVE_PATH, FileAccess.ModeFlags.Write))
			{
				if (file == null)
				{
					GD.PrintErr($"[SceneGeneratorAI] Failed to save model: {FileAccess.GetOpenError()}");
					return false;
				}
				
				file.StoreString(result);
				GD.Print("✓ Model saved!");
				return true;
			}
		}
		catch (Exception ex)
		{
			GD.PrintErr($"[SceneGeneratorAI] Error saving model: {ex.Message}");
			return false;
		}
	}

	/// <summary>
	/// A scene that fails to open, or that has no mesh blocks left after filtering, is skipped
	/// apart from the log; parse exceptions are caught and logged here.
	/// </summary>
	public void AddUnlockedScene(string scenePath)
	{
		try
		{
			// Load scene JSON from user data
			var scene = LoadSceneFromFile(scenePath);
			if (scene != null && scene.Blocks.Count > 0)
			{
				_trainingScenes.Add(scene);
				GD.Print($"Added scene '{scene.Name}' with {scene.Blocks.Count} blocks");
			}
		}
		catch (Exception ex)
		{
			GD.PrintErr($"Error adding scene {scenePath}: {ex.Message}");
		}
	}

	/// <summary>
	/// Expects a JSON array of SceneObject and keeps mesh entries in file order; the order matters
	/// because training pairs each block with the one before it.
	/// </summary>
	private SceneData LoadSceneFromFile(string path)
	{
		using (var file = FileAccess.Open(path, FileAccess.ModeFlags.Read))
		{
			if (file == null)
			{
				GD.PrintErr($"Failed to open scene file: {path}");
				return null;
			}
			
			string json = file.GetAsText();
			// If the text is the literal null, this is null and the loop below throws, which
			// AddUnlockedScene catches.
			var objects = JsonSerializer.Deserialize<List<SceneObject>>(json);
			
			// The scene name comes from the file name, for example ".../tower.json" gives "tower",
			// and this is what links it to SceneVocab.
			string fileName = System.IO.Path.GetFileNameWithoutExtension(path);
			var scene = new SceneData { Name = fileName };
			
			foreach (var obj in objects)
			{
				// Non-mesh objects are dropped; the name test below lowercases first, so
				// "Ground_Plane" and "FLOOR" are both excluded.
				if (obj.Type != "mesh") continue;
				
				// Filter out ground/floor objects
				if (obj.Name != null && (obj.Name.ToLower().Contains("ground") || obj.Name.ToLower().Contains("floor"))) 
					continue;
				
				// Missing fields fall back to the origin, zero rotation and a 1×1×1 size; Position
				// and Rotation reuse the deserialized arrays when those are present.
				var block = new BlockData
				{
					Name = obj.Name ?? "Block",
					Position = obj.Pos ?? new float[3],
					Rotation = obj.Euler ?? new float[3],
					Width = obj.Shape?.Width ?? 1.0f,
					Height = obj.Shape?.Height ?? 1.0f,
					Depth = obj.Shape?.Depth ?? 1.0f
				};
				
				// Normalize rotation to [-PI, PI]
				for (int i = 0; i < 3; i++)
				{
					// The normalized angle is written in place, so it also rewrites the
					// deserialized Euler array when one was present.
					block.Rotation[i] = NormalizeRotation(block.Rotation[i]);
				}
				
				scene.Blocks.Add(block);
			}
			
			return scene;
		}
	}

	/// <summary>
	/// Builds the whole dataset in memory, hands it to Loom in one LoomTrain call, logs the loss
	/// and saves the network; without a loaded model or with no scenes it does nothing.
	/// </summary>
	public void TrainOnUnlockedScenes(int epochs = 200, float learningRate = 0.1f)
	{
		if (!_isModelLoaded)
		{
			GD.PrintErr("[SceneGeneratorAI] Model not initialized!");
			return;
		}

		GD.Print($"=== Training on {_trainingScenes.Count} unlocked scenes with Loom ===");
		
		if (_trainingScenes.Count == 0)
		{
			GD.Print("⚠️ No training scenes available. Model will generate random outputs.");
			return;
		}

		// Prepare training data
		var trainingData = new List<object>();
		
		// The same seed block that both generation methods start from, so the first training pair
		// matches the first generation step; 0.2 per size axis is a 1-unit block after
		// BlockToParams divides by 5.
		float[] startParams = new float[] { 0f, 0f, 0f, 0f, 0f, 0f, 0.2f, 0.2f, 0.2f };

		// PURE MEMORIZATION METHOD: Direct scene-to-blocks mapping
		for (int rep = 0; rep < 10; rep++)
		{
			// A known scene with n blocks adds n pairs per pass, over 10 passes; two scenes of 5
			// and 8 blocks give (5+8)×10 = 130 examples.
			foreach (var scene in _trainingScenes)
			{
				// Scenes whose file name is not a vocab key are skipped here, even though
				// AddUnlockedScene accepted them.
				if (!SceneVocab.ContainsKey(scene.Name)) continue;
				
				float[] sceneOneHot = EncodeSceneType(scene.Name);
				
				for (int i = 0; i < scene.Blocks.Count; i++)
				{
					// Block 0 is paired with the seed and block i with block i−1, which trains the
					// network to predict each block from the one before it.
					float[] prevParams = (i == 0) ? startParams : BlockToParams(scene.Blocks[i - 1]);
					float[] targetParams = BlockToParams(scene.Blocks[i]);
					
					// The layout is the 13 one-hot values followed by 9 scaled params, 22 in all,
					// and it must match input_size of the first layer in the config.
					float[] input = new float[sceneOneHot.Length + prevParams.Length];
					Array.Copy(sceneOneHot, 0, input, 0, sceneOneHot.Length);
					Array.Copy(prevParams, 0, input, sceneOneHot.Length, prevParams.Length);
					
					// The anonymous type serializes as {"input":[...],"target":[...]}, which is
					// the shape passed to LoomTrain.
					trainingData.Add(new { 
						input = input, 
						target = targetParams
					});
				}
			}
		}

		GD.Print($"Total training examples: {trainingData.Count} (with 10x repetition)");
		GD.Print($"Input size: {VOCAB_SIZE + BLOCK_PARAM_SIZE} (scene: {VOCAB_SIZE} + prev_block: {BLOCK_PARAM_SIZE})");
		GD.Print("\nTraining for pure memorization...");
		GD.Print("Target: Loss < 0.01 for good reproduction\n");

		try
		{
			// Configure Loom
			var config = new
			{
				Epochs = epochs,
				LearningRate = learningRate,
				UseGPU = false,
				PrintEvery = 0,
				GradientClip = 10.0,
				LossType = "mse",
				Verbose = true
			};

			string dataJson = JsonSerializer.Serialize(trainingData.ToArray());
			string configJson = JsonSerializer.Serialize(config);

			string jsonResp = LoomInterop.Loom.LoomTrain(dataJson, configJson);

			// Loom replies with an array whose first element holds either "error" or the loss
			// figures; an empty or non-array reply skips the report but still reaches SaveModel.
			using (JsonDocument doc = JsonDocument.Parse(jsonResp))
			{
				if (doc.RootElement.ValueKind == JsonValueKind.Array && doc.RootElement.GetArrayLength() > 0)
				{
					var result = doc.RootElement[0];
					
					if (result.TryGetProperty("error", out var errorElement))
					{
						throw new Exception($"Training failed: {errorElement.GetString()}");
					}

					if (result.TryGetProperty("FinalLoss", out var finalLossElem) &&
						result.TryGetProperty("BestLoss", out var bestLossElem))
					{
						float finalLoss = finalLossElem.GetSingle();
						float bestLoss = bestLossElem.GetSingle();
						
						GD.Print($"\n✓ Training complete!");
						GD.Print($"  Final Loss: {finalLoss:F6}");
						GD.Print($"  Best Loss: {bestLoss:F6}");
						
						// The thresholds only choose a log message; the network is saved whatever
						// the loss.
						if (finalLoss < 0.05f)
						{
							GD.Print($"  🎉 Good memorization! Should reproduce scenes well.");
						}
						else if (finalLoss < 0.1f)
						{
							GD.Print($"  ⚠️  Partial memorization. Scenes will be approximate.");
						}
						else
						{
							GD.Print($"  ❌ Poor memorization. Need more training or larger network.");
						}
						
						// Reports the requested epoch count, not the number Loom actually ran,
						// along with the final loss.
						EmitSignal(SignalName.TrainingProgress, epochs, finalLoss);
					}
				}
			}
			
			// Any exception above, including a Loom "error", skips this save.
			SaveModel();
		}
		catch (Exception ex)
		{
			GD.PrintErr($"[SceneGeneratorAI] Training error: {ex.Message}");
		}
	}

	/// <summary>
	/// Returns an empty list when no model is loaded, random blocks in fallback mode, or whatever
	/// blocks were built before an error; an unknown name is swapped for a random vocab entry.
	/// </summary>
	public List<BlockData> GenerateScene(string sceneName, int numBlocks = 8)
	{
		if (!_isModelLoaded)
		{
			GD.PrintErr("[SceneGeneratorAI] Model not initialized!");
			return new List<BlockData>();
		}

		if (!SceneVocab.ContainsKey(sceneName))
		{
			GD.Print($"Unknown scene '{sceneName}', using random generation");
			// GD.Randi() % 13 picks an index into SceneVocab's key order.
			sceneName = SceneVocab.Keys.ToArray()[GD.Randi() % SceneVocab.Count];
		}

		GD.Print($"Generating '{sceneName}' ({numBlocks} blocks)...");

		if (_fallbackMode)
		{
			return GenerateRandomBlocks(sceneName, numBlocks);
		}

		float[] sceneEnc = EncodeSceneType(sceneName);
		var blocks = new List<BlockData>();
		float[] prevParams = new float[] { 0f, 0f, 0f, 0f, 0f, 0f, 0.2f, 0.2f, 0.2f };

		// Generate blocks autoregressively
		try
		{
			for (int step = 0; step < numBlocks; step++)
			{
				float[] currentInput = new float[sceneEnc.Length + prevParams.Length];
				Array.Copy(sceneEnc, 0, currentInput, 0, sceneEnc.Length);
				Array.Copy(prevParams, 0, currentInput, sceneEnc.Length, prevParams.Length);

				// Each step is a single forward pass on the 22-value input; the only thing carried
				// between steps is what goes back in through prevParams.
				string jsonResp = LoomInterop.Loom.LoomForward(currentInput);
				// A reply that fails to parse comes back as nine zeros rather than as an error, so
				// the step still yields a block: at the origin, unrotated, and clamped to the
				// minimum size of 0.1.
				float[] outputParams = ParseLoomOutput(jsonResp);
				
				// Validation: Check we got the expected size
				if (outputParams.Length < BLOCK_PARAM_SIZE)
				{
					throw new Exception($"Expected {BLOCK_PARAM_SIZE} output values, got {outputParams.Length}. Network output size mismatch!");
				}
				
				// Soft clip to valid ranges
				for (int i = 0; i < 3; i++) outputParams[i] = Clamp(outputParams[i], -2f, 2f);
				for (int i = 3; i < 6; i++) outputParams[i] = Clamp(outputParams[i], -1f, 1f);
				for (int i = 6; i < 9; i++) outputParams[i] = Clamp(outputParams[i], 0.02f, 2f);

				// After ParamsToBlock scales them back, the clamped ranges mean positions within
				// ±20 units, rotations within ±π and sizes of 0.1 to 10 units per axis.
				BlockData block = ParamsToBlock(outputParams, step);
				blocks.Add(block);

				// Each next block is conditioned on the clamped prediction before it, not on
				// training data.
				prevParams = outputParams;
			}

			GD.Print($"✓ Generated {blocks.Count} blocks");
			EmitSignal(SignalName.SceneGenerated, sceneName, blocks.Count);
		}
		catch (Exception ex)
		{
			GD.PrintErr($"[SceneGeneratorAI] Generation error: {ex.Message}");
		}

		return blocks;
	}

	/// <summary>
	/// Uses the same step-by-step loop as GenerateScene, but the 13 scene inputs come from the
	/// text's hash instead of a one-hot, so any string maps to some mix of scene types.
	/// </summary>
	public List<BlockData> GenerateFromText(string text, int numBlocks = 8)
	{
		if (!_isModelLoaded)
		{
			GD.PrintErr("[SceneGeneratorAI] Model not initialized!");
			return new List<BlockData>();
		}

		// Simplified hash-based encoding of the text
		int hash = text.GetHashCode();
		float[] sceneEnc = new float[VOCAB_SIZE];
		
		// Simple encoding: distribute hash bits
		for (int i = 0; i < VOCAB_SIZE; i++)
		{
			// Bit i adds 0.5 and bit i+13 adds 0.3, so each entry is 0, 0.3, 0.5 or 0.8; a hash of
			// 8193 (bits 0 and 13) gives 0.8 in slot 0 and zeros elsewhere.
			sceneEnc[i] = ((hash >> i) & 1) * 0.5f + ((hash >> (i + VOCAB_SIZE)) & 1) * 0.3f;
		}

		GD.Print($"[SceneGeneratorAI] Generating scene from text '{text}' with {numBlocks} blocks...");

		var blocks = new List<BlockData>();
		float[] prevParams = new float[] { 0f, 0f, 0f, 0f, 0f, 0f, 0.2f, 0.2f, 0.2f };

		try
		{
			for (int step = 0; step < numBlocks; step++)
			{
				float[] currentInput = new float[sceneEnc.Length + prevParams.Length];
				Array.Copy(sceneEnc, 0, currentInput, 0, sceneEnc.Length);
				Array.Copy(prevParams, 0, currentInput, sceneEnc.Length, prevParams.Length);

				string jsonResp = LoomInterop.Loom.LoomForward(currentInput);
				float[] outputParams = ParseLoomOutput(jsonResp);
				
				// Validation: Check we got the expected size
				if (outputParams.Length < BLOCK_PARAM_SIZE)
				{
					throw new Exception($"Expected {BLOCK_PARAM_SIZE} output values, got {outputParams.Length}. Network output size mismatch!");
				}
				
				for (int i = 0; i < 3; i++) outputParams[i] = Mathf.Clamp(outputParams[i], -2f, 2f);
				for (int i = 3; i < 6; i++) outputParams[i] = Mathf.Clamp(outputParams[i], -1f, 1f);
				for (int i = 6; i < 9; i++) outputParams[i] = Mathf.Clamp(outputParams[i], 0.02f, 2f);

				BlockData block = ParamsToBlock(outputParams, step);
				blocks.Add(block);

				prevParams = outputParams;
			}

			GD.Print($"✓ Generated {blocks.Count} blocks from text");
		}
		catch (Exception ex)
		{
			GD.PrintErr($"[SceneGeneratorAI] Text generation error: {ex.Message}");
		}

		return blocks;
	}

	/// <summary>
	/// Uses an unseeded System.Random on each call, so results differ between calls; sizes stay
	/// between 0.2 and 0.8 and angles span −π to π.
	/// </summary>
	private List<BlockData> GenerateRandomBlocks(string sceneName, int numBlocks)
	{
		GD.Print($"[SceneGeneratorAI] Using FALLBACK mode - generating random blocks for '{sceneName}'");

		var blocks = new List<BlockData>();
		var rng = new Random();

		for (int i = 0; i < numBlocks; i++)
		{
			var block = new BlockData
			{
				Name = $"Random_Block_{i + 1}",
				Position = new float[] 
				{ 
					(float)(rng.NextDouble() * 2 - 1),   // X: -1 to 1 (within bubble)
					(float)(rng.NextDouble() * 2),       // Y: 0 to 2
					(float)(rng.NextDouble() * 2 - 1)    // Z: -1 to 1 (within bubble)
				},
				Rotation = new float[] 
				{ 
					(float)(rng.NextDouble() * Mathf.Pi * 2 - Mathf.Pi),
					(float)(rng.NextDouble() * Mathf.Pi * 2 - Mathf.Pi),
					(float)(rng.NextDouble() * Mathf.Pi * 2 - Mathf.Pi)
				},
				Width = (float)(rng.NextDouble() * 0.4 + 0.2),    // 0.2 to 0.6
				Height = (float)(rng.NextDouble() * 0.6 + 0.2),   // 0.2 to 0.8
				Depth = (float)(rng.NextDouble() * 0.4 + 0.2)     // 0.2 to 0.6
			};

			blocks.Add(block);
		}

		GD.Print($"✓ Generated {blocks.Count} random blocks (scaled for bubble size)");
		return blocks;
	}

	/// <summary>
	/// Deletes the save, forgets every added scene and builds a new network from the config, which
	/// emits ModelLoaded again.
	/// </summary>
	public void ResetModel()
	{
		if (FileAccess.FileExists(MODEL_SAVE_PATH))
		{
			DirAccess.RemoveAbsolute(MODEL_SAVE_PATH);
			GD.Print("Model deleted. Creating new model...");
		}
		
		_trainingScenes.Clear();
		CreateNewModel();
	}

	/// <summary>
	/// An unknown name gives an all-zero vector; "chair", for example, gives 1.0 at index 2.
	/// </summary>
	private float[] EncodeSceneType(string sceneName)
	{
		float[] encoding = new float[VOCAB_SIZE];
		if (SceneVocab.TryGetValue(sceneName, out int index))
		{
			encoding[index] = 1.0f;
		}
		return encoding;
	}

	/// <summary>
	/// Scales values to about unit range: a position of 3 becomes 0.3, a rotation of π/2 becomes
	/// 0.5 and a width of 1 becomes 0.2; ParamsToBlock reverses each step.
	/// </summary>
	private float[] BlockToParams(BlockData block)
	{
		return new float[]
		{
			block.Position[0] / 10f,
			block.Position[1] / 10f,
			block.Position[2] / 10f,
			block.Rotation[0] / Mathf.Pi,
			block.Rotation[1] / Mathf.Pi,
			block.Rotation[2] / Mathf.Pi,
			block.Width / 5f,
			block.Height / 5f,
			block.Depth / 5f
		};
	}

	/// <summary>
	/// Reverses BlockToParams, so 0.3 becomes position 3, 0.5 becomes rotation π/2 and 0.2 becomes
	/// size 1; it needs at least nine values, and names are numbered from 1.
	/// </summary>
	private BlockData ParamsToBlock(float[] parameters, int index)
	{
		return new BlockData
		{
			Name = $"Generated_Block_{index + 1}",
			Position = new float[]
			{
				parameters[0] * 10f,
				parameters[1] * 10f,
				parameters[2] * 10f
			},
			Rotation = new float[]
			{
				parameters[3] * Mathf.Pi,
				parameters[4] * Mathf.Pi,
				parameters[5] * Mathf.Pi
			},
			Width = parameters[6] * 5f,
			Height = parameters[7] * 5f,
			Depth = parameters[8] * 5f
		};
	}

	/// <summary>
	/// Shifts by π, takes the floating remainder by 2π, then shifts back; for example, 4.0 becomes
	/// (7.1416 % 6.2832) − 3.1416 ≈ −2.2832, the same angle.
	/// </summary>
	private float NormalizeRotation(float rotation)
	{
		// Normalize to [-PI, PI]
		rotation = (rotation + Mathf.Pi) % (Mathf.Pi * 2) - Mathf.Pi;
		return rotation;
	}

	/// <summary>
	/// Both bounds are inclusive; a NaN fails both tests and is returned unchanged.
	/// </summary>
	private float Clamp(float v, float min, float max)
	{
		if (v < min) return min;
		if (v > max) return max;
		return v;
	}

	/// <summary>
	/// Accepts either {"output":[...]} or a bare array; an "error" object, any other shape or a
	/// parse failure is logged with the raw JSON and turned into nine zeros, so callers get no
	/// exception from here.
	/// </summary>
	private float[] ParseLoomOutput(string json)
	{
		try
		{
			using (JsonDocument doc = JsonDocument.Parse(json))
			{
				// If top level is error, throw
				if (doc.RootElement.ValueKind == JsonValueKind.Object)
				{
					if (doc.RootElement.TryGetProperty("error", out JsonElement errorElement))
					{
						throw new Exception($"Loom forward error: {errorElement.GetString()}");
					}

					if (doc.RootElement.TryGetProperty("output", out JsonElement outputElement))
					{
						// A non-numeric element makes GetSingle throw, and that lands in the same
						// catch.
						return outputElement.EnumerateArray().Select(x => x.GetSingle()).ToArray();
					}
				}
				else if (doc.RootElement.ValueKind == JsonValueKind.Array)
				{
					return doc.RootElement.EnumerateArray().Select(x => x.GetSingle()).ToArray();
				}
				
				throw new Exception($"Unexpected JSON structure: {doc.RootElement.ValueKind}");
			}
		}
		catch (Exception ex)
		{
			GD.PrintErr($"[SceneGeneratorAI] Failed to parse Loom output: {ex.Message}");
			GD.PrintErr($"[SceneGeneratorAI] JSON was: {json}");
			return new float[BLOCK_PARAM_SIZE]; // Return zeroed parameters
		}
	}

	// Public getters
	public bool IsModelLoaded() => _isModelLoaded;
	public int GetTrainingSceneCount() => _trainingScenes.Count;
	/// <summary>
	/// Keys come back in dictionary order, the same order GenerateScene uses for its random pick.
	/// </summary>
	public List<string> GetAvailableSceneNames() => SceneVocab.Keys.ToList();

	/// <summary>
	/// Fetch a random community scene from the online scene service if available.
	/// Returns the scene JSON string (matching the local scene file format), or null.
	/// Only returns JSON when a scene IS published and downloadable.
	/// </summary>
	public async Task<string> TryFetchOnlineSceneJsonAsync()
	{
		try
		{
			// Cleared first so that a failed fetch cannot leave the previous scene's meta in
			// place.
			_lastFetchedMeta = null;

			GD.Print("[SceneGeneratorAI] Checking for online random scene...");

			// 1. Hit the random endpoint
			var metaResponse = await HttpClient.GetAsync(RandomSceneEndpoint);
			// A non-success status returns null without logging; only exceptions reach the error
			// log below.
			if (!metaResponse.IsSuccessStatusCode)
			{
				return null;
			}

			var metaJson = await metaResponse.Content.ReadAsStringAsync();
			var meta = JsonSerializer.Deserialize<RemoteSceneMeta>(metaJson);

			// Meta without a Data path is treated as no scene being available.
			if (meta == null || string.IsNullOrEmpty(meta.Data))
			{
				return null;
			}

			// ---- Cache locally ----
			_lastFetchedMeta = meta;

			// A missing slug or username falls back to a placeholder name, so scenes lacking
			// either field share a cache folder.
			string slug = meta.Slug ?? "unknown_scene";
			string username = meta.Username ?? "unknown_user";
			string sceneFolder = $"user://lab/{username}/{slug}/";

			if (!IsInsideUserFolder(sceneFolder, "user://lab/"))
			{
				GD.PrintErr($"[SceneGeneratorAI] Invalid scene location: {username}/{slug}");
				_lastFetchedMeta = null;
				return null;
			}

			string metaPath = sceneFolder + "meta.json";
			string scenePath = sceneFolder + "scene.json";

			// If already cached → skip HTTP
			if (FileAccess.FileExists(scenePath))
			{
				// A cached scene.json is returned without the second request; the cache is keyed
				// only by username and slug, so a scene changed under the same slug keeps
				// returning the stored copy.
				GD.Print($"[SceneGeneratorAI] Loading cached scene: {scenePath}");

				if (_lastFetchedMeta == null && FileAccess.FileExists(metaPath))
				{
					using (var cachedMeta = FileAccess.Open(metaPath, FileAccess.ModeFlags.Read))
					{
						string cachedMetaJson = cachedMeta.GetAsText();
						_lastFetchedMeta = JsonSerializer.Deserialize<RemoteSceneMeta>(cachedMetaJson);
					}
				}

				using (var cachedScene = FileAccess.Open(scenePath, FileAccess.ModeFlags.Read))
				{
					return cachedScene.GetAsText();
				}
			}

			// 2. Build the download URL
			string dataUrl = meta.Data.StartsWith("http")

				? meta.Data
				: SceneDataBaseUrl + meta.Data;

			// Data starting with "http" is used as-is, and anything else is appended to the base
			// URL, which has no trailing slash, so relative paths need a leading slash.
			GD.Print("[SceneGeneratorAI] Downloading scene data from " + dataUrl);

			// 3. Download the scene JSON
			var sceneResponse = await HttpClient.GetAsync(dataUrl);
			if (!sceneResponse.IsSuccessStatusCode)
			{
				return null;
			}

			string sceneJson = await sceneResponse.Content.ReadAsStringAsync();

			// ---- Create folder structure ----
			EnsureUserFolderExists(sceneFolder);

			// ---- Save meta.json ----
			using (var metaFile = FileAccess.Open(metaPath, FileAccess.ModeFlags.Write))
			{
				// The raw meta text is stored rather than a re-serialized copy, so fields
				// RemoteSceneMeta does not map are kept.
				metaFile.StoreString(metaJson);
			}

			// ---- Save scene.json ----
			using (var sceneFile = FileAccess.Open(scenePath, FileAccess.ModeFlags.Write))
			{
				// The scene text is stored and returned as received, without being parsed here.
				sceneFile.StoreString(sceneJson);
			}

			GD.Print($"[SceneGeneratorAI] Scene cached successfully: {scenePath}");

			return sceneJson;
		}
		catch (Exception e)
		{
			GD.PrintErr($"[SceneGeneratorAI] Unexpected error fetching online scene: {e.Message}");
			return null;
		}
	}

	private static bool IsInsideUserFolder(string godotPath, string godotBaseFolder)
	{
		string basePath = System.IO.Path.TrimEndingDirectorySeparator(
			System.IO.Path.GetFullPath(ProjectSettings.GlobalizePath(godotBaseFolder))) + System.IO.Path.DirectorySeparatorChar;
		string fullPath = System.IO.Path.GetFullPath(ProjectSettings.GlobalizePath(godotPath));
		return fullPath.StartsWith(basePath, StringComparison.Ordinal) && fullPath.Length > basePath.Length;
	}

	/// <summary>
	/// CreateDirectory also creates missing parent folders and does nothing if the folder already
	/// exists.
	/// </summary>
	private void EnsureUserFolderExists(string godotUserPath)
	{
		// Convert Godot user:// path to real filesystem path for Directory.CreateDirectory
		string absolutePath = ProjectSettings.GlobalizePath(godotUserPath);
		System.IO.Directory.CreateDirectory(absolutePath);
	}

}
