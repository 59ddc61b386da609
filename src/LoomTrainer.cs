/*
 * Trains a network through the LoomInterop library and turns its four-way output into an action
 * index for a Godot node. One of the two Initialize methods must run first: it fills the
 * configuration and sample generators, and then CreateNetwork builds the network, optionally
 * pretrains it, and marks the model ready. _useStepping picks one of two paths. Batch mode sends
 * JSON sample lists to LoomTrain and uses stateless forward passes. Stepping mode drives
 * step-state handles one micro-step at a time and gives each agent id its own inference state.
 * Background tasks share _steps, _learningRate and the training handle, and _trainingInFlight
 * stops training runs from overlapping.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

public partial class LoomTrainer : Node
{
    private void Log(string message)
    {
        DebugLog.Print(message);
    }

    // === Model State ===
    private string _modelId;
    private int _outputs;
    private float _learningRate;
    private int _autosaveEverySteps;
    private int _pretrainSamples;
    private int _pretrainEpochs;
    private object _networkConfig;
    private string _version;
    /// <summary>
    /// Chooses the path for every training and inference entry point; only
    /// InitializeMovementTrainer_v0_0_2 sets it to true.
    /// </summary>
    private bool _useStepping = false;
    private int _stepInputSize = 0;
    private long _trainingStepState = 0; // StepState used by training and pretrain
    private readonly Dictionary<int, long> _inferenceStepStates = new Dictionary<int, long>(); // one StepState per agent
    private float _minLearningRate = 0.001f;
    private float _learningRateDecay = 0.9995f;
    private float _gradientClip = 1.0f;
    /// <summary>
    /// Must be at least 1. With 0, the trim loop empties the queue, the count then equals 0, and
    /// Dequeue on the empty queue throws.
    /// </summary>
    private int _targetDelay = 1;
    /// <summary>
    /// Used as a modulus in the stepping loops, so it must be at least 1. A value of 0 throws
    /// DivideByZeroException on the first micro-step.
    /// </summary>
    private int _sampleRotateEvery = 1;
    /// <summary>
    /// Extra forward steps run per inference call on top of the one that is always run.
    /// </summary>
    private int _settlingSteps = 0;
    private bool _autoPretrain = true;

    private bool _traceStepping = false;
    /// <summary>
    /// Zero or less means the trace is unlimited. A positive value makes ForwardStepping switch the
    /// trace off after that many lines.
    /// </summary>
    private int _traceMaxLines = 0;
    private int _traceLines = 0;

    // === Training Callbacks ===
    private Func<Random, (float[] input, int target)> _generateSample;
    private Func<int, List<(float[] input, int target)>> _generateBatch;

    // === Signals for Godot ===
    public Action OnTrainingStarted;
    public Action OnTrainingCompleted;
    public Action OnModelInitialized;
    public Action<int> OnStepsUpdated;

    // === State ===
    private int _steps = 0;
    /// <summary>
    /// Set by TrainSynthetic before it starts the async void trainers, and cleared in their finally
    /// blocks, so a second call during a run returns early.
    /// </summary>
    private bool _trainingInFlight = false;
    private bool _modelInitialized = false;
    /// <summary>
    /// Set before any pretraining, so the SaveModel call at the end of pretraining is not skipped
    /// by its guard.
    /// </summary>
    private bool _networkCreated = false;

    public LoomTrainer()
    {
        Name = "LoomTrainer";
    }

    // ========================================
    // STEPPING: Pretrain with micro-steps
    // ========================================

    private async Task PretrainModelStepping()
    {
        Log($"[LoomTrainer] 🎓 Stepping pretrain for {_pretrainSamples} micro-steps (delay {_targetDelay})...");

        // Reuses the training handle if one already exists, so pretraining continues from the same
        // step state that later stepping training uses.
        EnsureTrainingStepState();
        
        // The local lr decays inside the task, and its last value is written back to _learningRate
        // once the task has finished.
        float finalLearningRate = _learningRate;
        await Task.Run(() =>
        {
            var rng = new Random();
            var outputQueue = new Queue<float[]>(_targetDelay + 1);
            float lr = _learningRate;
            int completedSteps = 0;
            
            // Micro 0 always satisfies the rotation test, so this first sample is replaced before
            // it is ever used.
            var sampleCache = _generateSample(rng);
            for (int micro = 0; micro < _pretrainSamples; micro++)
            {
                // Rotate sample every N steps for feature stability
                if (micro % _sampleRotateEvery == 0)
                    sampleCache = _generateSample(rng);
                
                LoomInterop.Loom.LoomSetInput(_trainingStepState, sampleCache.input);
                LoomInterop.Loom.LoomStepForward(_trainingStepState);
                
                // The queue pairs each output with a target from delay minus one steps earlier.
                // With delay 1 the current target is popped at once. With delay 2, step 1 trains
                // against target 0, step 2 against target 1, and step 0 does no update.
                outputQueue.Enqueue(OneHot(sampleCache.target, _outputs));
                while (outputQueue.Count > _targetDelay)
                    outputQueue.Dequeue();
                
                if (outputQueue.Count == _targetDelay)
                {
                    var targetVec = outputQueue.Dequeue();
                    var outputVec = LoomInterop.Loom.LoomGetOutput(_trainingStepState);
                    // The gradient is clipped before the backward step, so the clip limit bounds
                    // what LoomApplyGradients receives.
                    var (loss, gradient) = MovementTraining_v0_0_2.ComputeLossAndGradient(outputVec, targetVec);
                    MovementTraining_v0_0_2.ClipGradient(gradient, _gradientClip);
                    LoomInterop.Loom.LoomStepBackward(_trainingStepState, gradient);
                    LoomInterop.Loom.LoomApplyGradients(lr);
                    
                    completedSteps++;
                    // This runs on the background thread, so OnStepsUpdated subscribers are also
                    // called off the main thread.
                    _steps++;
                    OnStepsUpdated?.Invoke(_steps);

                    // Decay LR after every step
                    lr = MathF.Max(_minLearningRate, lr * _learningRateDecay);

                    if (completedSteps % 400 == 0)
                        Log($"[LoomTrainer] 🔄 Step {completedSteps} | LR {lr:F5} | Loss {loss:F4}");
                }
            }
            finalLearningRate = lr;
        });
        
        _learningRate = finalLearningRate;
        // Existing per-agent states are freed, so the next Forward call for each agent builds a
        // new one.
        ClearInferenceStates();
        SaveModel();
        Log("[LoomTrainer] 💾 Stepping pretrain complete, model saved!");
    }

    // === Movement Trainer v0.0.1 ===
    public void InitializeMovementTrainer_v0_0_1(string modelId = null)
    {
        _modelId = modelId ?? "cube_driver_v1";
        _outputs = 4; // right, left, forward, back
        _learningRate = 0.01f;
        _autosaveEverySteps = 300;
        _pretrainSamples = 256;
        _pretrainEpochs = 12;
        _networkConfig = MovementTraining_v0_0_1.GetNetworkConfig();
        _version = "0.0.1";
        _autoPretrain = true;
        
        // The batch path uses the batch generator, and the per-sample generator is used only by
        // the stepping loops.
        _generateSample = MovementTraining_v0_0_1.GenerateTrainingSample;
        _generateBatch = MovementTraining_v0_0_1.GenerateBatch;
 
        Log("[LoomTrainer] Initialized Movement Trainer v" + _version);
        Log($"[LoomTrainer] Model: {_modelId}, Outputs: {_outputs}, LR: {_learningRate}");
    }

    // === Movement Trainer v0.0.2 (Stepping okay) ===
    public void InitializeMovementTrainer_v0_0_2(string modelId = null)
    {
        _modelId = modelId ?? "cube_driver_step_v2";
        _outputs = 4; // right, left, forward, back
        _learningRate = 0.015f;
        _autosaveEverySteps = 300;
        _pretrainSamples = 12000;
        _pretrainEpochs = 1; // unused in stepping mode but kept for config
        _networkConfig = MovementTraining_v0_0_2.GetNetworkConfig();
        _version = "0.0.2";
        
        // Enable stepping for v0.0.2
        _useStepping = true;
        _stepInputSize = 7; // [Right, Left, Forward, Back, Boost, Jump, Charge]
        _minLearningRate = 0.0005f;
        _learningRateDecay = 0.9998f;
        _gradientClip = 1.0f;
        _targetDelay = 1;
        _sampleRotateEvery = 10;
        _settlingSteps = 3;
        // With auto-pretrain off, CreateNetwork marks the model ready at once. Training then
        // happens through TrainSynthetic.
        _autoPretrain = false; // v0.0.2 defaults to training through stepping
        
        _generateSample = MovementTraining_v0_0_2.GenerateTrainingSample;
        _generateBatch = MovementTraining_v0_0_2.GenerateBatch;

        Log("[LoomTrainer] Initialized Movement Trainer v" + _version + " (stepping)");
        Log($"[LoomTrainer] Model: {_modelId}, Outputs: {_outputs}, LR: {_learningRate}");
    }

    // === Create the Network ===
    public async void CreateNetwork()
    {
        try
        {
            Log("[LoomTrainer] Creating Loom neural network...");

            string networkResult = LoomInterop.Loom.CreateLoomNetwork(JsonSerializer.Serialize(_networkConfig));

            // A reply that is not a JSON object makes TryGetProperty throw, which the outer catch
            // handles. A reply carrying an "error" property returns early, leaving both ready
            // flags false.
            using (var doc = JsonDocument.Parse(networkResult))
            {
                if (doc.RootElement.TryGetProperty("error", out var error))
                {
                    GD.PrintErr("[LoomTrainer] Failed: " + error.GetString());
                    return;
                }
            }

            Log("[LoomTrainer] Network created successfully");
            _networkCreated = true;

            if (_autoPretrain)
            {
                // Forward rejects calls until _modelInitialized is set after this await. If
                // pretraining throws, the catch below leaves the model uninitialized.
                await PretrainModel();
            }
            else
            {
                _modelInitialized = true;
                Log("[LoomTrainer] Model ready! Version: " + _version + " (skipped auto-pretrain)");
                OnModelInitialized?.Invoke();
                return;
            }

            _modelInitialized = true;

            Log("[LoomTrainer] Model ready! Version: " + _version);
            OnModelInitialized?.Invoke();
        }
        catch (Exception ex)
        {
            GD.PrintErr("[LoomTrainer] Init failed: " + ex.Message);
        }
    }

    // === Pretrain ===
    private async Task PretrainModel()
    {
        if (_useStepping)
        {
            await PretrainModelStepping();
            return;
        }
        await PretrainModelBatch();
    }

    private async Task PretrainModelBatch()
    {
        Log($"[LoomTrainer] 🎓 Pretraining with {_pretrainSamples} samples over {_pretrainEpochs} epochs...");

        // Each sample becomes an object with Input and a one-hot Output, in the shape that is
        // serialized for LoomTrain.
        var samples = new List<object>();
        var batch = _generateBatch(_pretrainSamples);
        foreach (var (input, target) in batch)
        {
            var targetOneHot = OneHot(target, _outputs);
            samples.Add(new { Input = input, Output = targetOneHot });
        }

        var trainingConfig = new
        {
            Epochs = _pretrainEpochs,
            LearningRate = _learningRate,
            UseGPU = false,
            NumWorkers = 0,
            DurationSeconds = 1.0,
            LossType = "mse",
            Verbose = false
        };

        await Task.Run(() =>
        {
            // An exception thrown by LoomTrain is not caught inside the task. It reaches
            // CreateNetwork's catch, so the save below is skipped.
            string trainResult = LoomInterop.Loom.LoomTrain(JsonSerializer.Serialize(samples), JsonSerializer.Serialize(trainingConfig));
            
            // Log final loss
            try
            {
                using (var doc = JsonDocument.Parse(trainResult))
                {
                    var root = doc.RootElement;
                    // The loss of the last element in the result array is logged. Any parsing
                    // failure is swallowed and only skips the log line.
                    if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0)
                    {
                        var lastResult = root[root.GetArrayLength() - 1];
                        var finalLoss = lastResult.GetProperty("FinalLoss").GetSingle();
                        Log($"[LoomTrainer] 📉 Pretrain final loss: {finalLoss:F6}");
                    }
                }
            }
            catch { }
        });

        SaveModel();
        Log("[LoomTrainer] 💾 Pretrain complete, model saved!");
    }

    // === Non-blocking Train ===
    public void TrainSynthetic(int numSamples = -1)
    {
        // The guard covers only TrainSynthetic runs. Pretraining started by CreateNetwork does not
        // set _trainingInFlight.
        if (_trainingInFlight) { Log("[LoomTrainer] ⚠️ Training already in progress!"); return; }
        if (_useStepping)
        {
            // A negative count falls back to the pretrain sample count. Zero is passed through and
            // runs no micro-steps.
            if (numSamples < 0) numSamples = _pretrainSamples;
            Log($"[LoomTrainer] 🎓 Stepping train for {numSamples} micro-steps...");
            _trainingInFlight = true;
            // Fire-and-forget: this returns at once while training continues on a background task.
            TrainSteppingAsync(numSamples);
            return;
        }

        if (numSamples < 0) numSamples = _pretrainSamples;
        Log($"[LoomTrainer] 🎓 Generating {numSamples} synthetic training samples...");

        // The generated pairs are split into parallel input and label lists, which TrainBatchAsync
        // recombines by index.
        var batch = _generateBatch(numSamples);
        var xBatch = new List<float[]>();
        var yBatch = new List<int>();
        foreach (var (input, target) in batch)
        {
            xBatch.Add(input);
            yBatch.Add(target);
        }

        _trainingInFlight = true;
        TrainBatchAsync(xBatch, yBatch);
    }
    
    private async void TrainBatchAsync(List<float[]> xBatch, List<int> yBatch)
    {
        try
        {
            OnTrainingStarted?.Invoke();
            Log($"[LoomTrainer] 🔄 Training batch of {xBatch.Count} samples... (Step {_steps})");
            
            // Used only to report the wall-clock duration in the completion log.
            var startTime = DateTime.Now;
            
            await Task.Run(() =>
            {
                var samples = new List<object>();
                for (int i = 0; i < xBatch.Count; i++)
                {
                    samples.Add(new { Input = xBatch[i], Output = OneHot(yBatch[i], _outputs) });
                }

                var trainingConfig = new
                {
                    Epochs = 1,
                    LearningRate = _learningRate,
                    UseGPU = false,
                    NumWorkers = 0,
                    DurationSeconds = 1.0,
                    LossType = "mse",
                    Verbose = false
                };

                Log($"[LoomTrainer] 📊 Starting training epoch with {samples.Count} samples...");
                
                string trainResult = LoomInterop.Loom.LoomTrain(JsonSerializer.Serialize(samples), JsonSerializer.Serialize(trainingConfig));
                
                // Log training result details
                try
                {
                    using (var doc = JsonDocument.Parse(trainResult))
                    {
                        var root = doc.RootElement;
                        if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0)
                        {
                            // This reads the first element of the result array rather than the
                            // last, and logs its FinalLoss.
                            var lastResult = root[0];
                            var finalLoss = lastResult.GetProperty("FinalLoss").GetSingle();
                            Log($"[LoomTrainer] 📉 Training loss: {finalLoss:F6}");
                        }
                    }
                }
                catch { }
                
                _steps += xBatch.Count;
                OnStepsUpdated?.Invoke(_steps);
                
                // Per-batch autosave to ensure checkpoints persist even if the app restarts or crashes.
                if ((_steps - xBatch.Count) / _autosaveEverySteps != _steps / _autosaveEverySteps)
                {
                    Log($"[LoomTrainer] 💾 Autosaving model at step {_steps}...");
                    SaveModel();
                }
            });

            double duration = (DateTime.Now - startTime).TotalMilliseconds;
            Log($"[LoomTrainer] ✅ Training batch complete! Total steps: {_steps} (took {duration:F0}ms)");
        }
        catch (Exception ex)
        {
            GD.PrintErr("[LoomTrainer] ❌ Training error: " + ex.Message);
        }
        finally
        {
            // The finally block runs on success or error, so the in-flight flag is always cleared
            // and OnTrainingCompleted always fires.
            _trainingInFlight = false;
            OnTrainingCompleted?.Invoke();
            if (_useStepping) ClearInferenceStates();
        }
    }

    private async void TrainSteppingAsync(int totalSteps)
    {
        try
        {
            OnTrainingStarted?.Invoke();
            EnsureTrainingStepState();
            // Inference states are freed before training starts, so agents do not keep states
            // built against the network as it was before this run.
            ClearInferenceStates();

            Log($"[LoomTrainer] 🔄 Stepping training for {totalSteps} micro-steps (starting at {_steps})...");
            var startTime = DateTime.Now;

            float finalLearningRate = _learningRate;
            await Task.Run(() =>
            {
                var rng = new Random();
                // The queue is created inside the task, so target history does not carry over
                // between training calls, while the step-state handle does.
                var outputQueue = new Queue<float[]>(_targetDelay + 1);
                float lr = _learningRate;
                int completedSteps = 0;

                // Initial sample to rotate every N steps
                var sampleCache = _generateSample(rng);
                
                for (int micro = 0; micro < totalSteps; micro++)
                {
                    if (micro % _sampleRotateEvery == 0)
                        sampleCache = _generateSample(rng);
                    
                    // Set input BEFORE each forward step
                    LoomInterop.Loom.LoomSetInput(_trainingStepState, sampleCache.input);
                    LoomInterop.Loom.LoomStepForward(_trainingStepState);
                    
                    outputQueue.Enqueue(OneHot(sampleCache.target, _outputs));
                    while (outputQueue.Count > _targetDelay)
                        outputQueue.Dequeue();
                    
                    if (outputQueue.Count == _targetDelay)
                    {
                        float[] targetVec = outputQueue.Dequeue();
                        float[] outputVec = LoomInterop.Loom.LoomGetOutput(_trainingStepState);
                        var (loss, gradient) = MovementTraining_v0_0_2.ComputeLossAndGradient(outputVec, targetVec);
                        MovementTraining_v0_0_2.ClipGradient(gradient, _gradientClip);
                        LoomInterop.Loom.LoomStepBackward(_trainingStepState, gradient);
                        LoomInterop.Loom.LoomApplyGradients(lr);
                        
                        completedSteps++;
                        _steps++;
                        OnStepsUpdated?.Invoke(_steps);
                        lr = MathF.Max(_minLearningRate, lr * _learningRateDecay);
                        
                        // Progress is logged every 200 updates, counted within this call rather
                        // than in total steps.
                        if (completedSteps % 200 == 0)
                            Log($"[LoomTrainer] 🔁 Step {completedSteps}/{totalSteps} | Loss {loss:F4} | LR {lr:F5}");
                    }
                }
                finalLearningRate = lr;
                
                // Autosave at the end of the batch
                if (_steps % _autosaveEverySteps == 0)
                {
                    Log($"[LoomTrainer] 💾 Autosaving model at step {_steps}...");
                    SaveModel();
                }
            });

            // Writing the decayed rate back lets the next call resume the decay schedule instead
            // of restarting at the initial rate.
            _learningRate = finalLearningRate;

            double duration = (DateTime.Now - startTime).TotalMilliseconds;
            Log($"[LoomTrainer] ✅ Stepping training complete! Total steps: {_steps} (took {duration:F0}ms)");
        }
        catch (Exception ex)
        {
            GD.PrintErr("[LoomTrainer] ❌ Stepping training error: " + ex.Message);
        }
        finally
        {
            _trainingInFlight = false;
            OnTrainingCompleted?.Invoke();
            if (_useStepping) ClearInferenceStates();
        }
    }

    /// <summary>
    /// agentId matters only in stepping mode. It returns 0 when the model is not ready or an error
    /// occurs, so a 0 result alone does not mean the network chose action 0.
    /// </summary>
    public int Forward(float[] input, int agentId = 0)
    {
        if (!_modelInitialized)
        {
            GD.PrintErr("[LoomTrainer] Model not initialized!");
            return 0;
        }

        if (_useStepping) { return ForwardStepping(input, agentId); }
        
        try
        {
            var jsonResult = LoomInterop.Loom.LoomForward(input);
            using (var doc = JsonDocument.Parse(jsonResult))
            {
                var root = doc.RootElement;
                // Outputs beyond the returned array length stay 0. With _outputs 0, Max throws,
                // and the catch returns 0.
                float[] output = new float[_outputs];
                for (int i = 0; i < _outputs && i < root.GetArrayLength(); i++)
                    output[i] = root[i].GetSingle();
                // IndexOf returns the first position of the maximum, so ties go to the lowest
                // index.
                return Array.IndexOf(output, output.Max());
            }
        }
        catch (Exception ex)
        {
            GD.PrintErr("[LoomTrainer] Forward error: " + ex.Message);
            return 0;
        }
    }

    private int ForwardStepping(float[] input, int agentId)
    {
        try
        {
            // Each agent uses its own StepState
            long state = GetOrCreateInferenceState(agentId);
            LoomInterop.Loom.LoomSetInput(state, input);
            // Settle so the network has time to respond; _settlingSteps=0 is valid.
            for (int i = 0; i <= _settlingSteps; i++)
                LoomInterop.Loom.LoomStepForward(state);

            float[] output = LoomInterop.Loom.LoomGetOutput(state);
            if (output.Length == 0)
                return 0;
            
            int bestIndex = 0;
            float bestValue = output[0];
            // A strict greater-than keeps the earliest index on ties, which matches the batch
            // path's IndexOf behaviour.
            for (int i = 1; i < output.Length; i++)
            {
                if (output[i] > bestValue)
                {
                    bestValue = output[i];
                    bestIndex = i;
                }
            }
            
            // With a limit of 5, five calls are logged, and the fifth switches tracing off.
            if (_traceStepping && (_traceMaxLines <= 0 || _traceLines < _traceMaxLines))
            {
                _traceLines++;
                Log($"[LoomTrainer] 🧭 StepForward agent={agentId} settle={_settlingSteps} output=({string.Join(", ", output)}) action={bestIndex}");
                if (_traceMaxLines > 0 && _traceLines >= _traceMaxLines)
                    _traceStepping = false;
            }
            
            return bestIndex;
        }
        catch (Exception ex)
        {
            GD.PrintErr("[LoomTrainer] Stepping forward error: " + ex.Message);
            return 0;
        }
    }

    private void EnsureTrainingStepState()
    {
        // In batch mode no handle is created, so _trainingStepState stays 0.
        if (!_useStepping) return;
        // 0 is the marker for no handle, so the handle is allocated once and reused across
        // pretraining and training calls.
        if (_trainingStepState == 0)
            _trainingStepState = LoomInterop.Loom.LoomInitStepState(_stepInputSize);
    }

    private long GetOrCreateInferenceState(int agentId)
    {
        // A stored 0 is treated like a missing entry and replaced with a new handle for that
        // agent.
        if (!_inferenceStepStates.TryGetValue(agentId, out long state) || state == 0)
        {
            state = LoomInterop.Loom.LoomInitStepState(_stepInputSize);
            _inferenceStepStates[agentId] = state;
        }
        return state;
    }

    /// <summary>
    /// Frees the training handle and all agent handles, and resets the training handle to 0 so
    /// EnsureTrainingStepState will allocate a new one later.
    /// </summary>
    private void FreeStepStates()
    {
        if (_trainingStepState != 0)
        {
            LoomInterop.Loom.LoomFreeStepState(_trainingStepState);
            _trainingStepState = 0;
        }
        ClearInferenceStates();
    }

    public void ClearInferenceStates()
    {
        // Every handle in the dictionary is freed before the dictionary is cleared, so no handle
        // is left referenced after this call.
        foreach (var entry in _inferenceStepStates)
            LoomInterop.Loom.LoomFreeStepState(entry.Value);
        _inferenceStepStates.Clear();
    }

    // === Save ===
    public void SaveModel()
    {
        // Does nothing until the network exists. Failures are logged and not rethrown, so callers
        // inside training tasks keep running.
        if (!_networkCreated) return;
        try
        {
            LoomInterop.Loom.LoomSaveModel(_modelId);
            Log("[LoomTrainer] 💾 Model saved: " + _modelId);
        }
        catch (Exception ex)
        {
            GD.PrintErr("[LoomTrainer] Save failed: " + ex.Message);
        }
    }

    // === Reset State ===
    public void ResetState()
    {
        // Refused while a TrainSynthetic run is active, because the background task would still be
        // using the handles and counters that this method clears.
        if (_trainingInFlight) { Log("[LoomTrainer] ⚠️ Training already in progress!"); return; }
        _steps = 0;
        _trainingInFlight = false;
        FreeStepStates();
        // Only the stepping paths write a decayed rate back to _learningRate, so only stepping
        // mode needs it restored.
        if (_useStepping)
            _learningRate = 0.015f; // Must match LearningRate in InitializeMovementTrainer_v0_0_2, not 0.001
        Log("[LoomTrainer] State reset");
    }

    // === Cleanup ===
    public override void _ExitTree()
    {
        base._ExitTree();
        // Native step-state handles are released when the node leaves the scene tree.
        FreeStepStates();
    }

    // === Runtime Trace (for debugging stepping) ===
    public void EnableSteppingTrace(int maxLines = 5)
    {
        // Resets the line counter, so each call allows a new set of up to maxLines trace lines.
        _traceStepping = true;
        _traceMaxLines = maxLines;
        _traceLines = 0;
    }

    public void DisableSteppingTrace()
    {
        _traceStepping = false;
        _traceLines = 0;
    }

    /// <summary>
    /// Public wrapper that lets callers drop every per-agent state. Each agent then restarts from a
    /// new state on its next Forward call.
    /// </summary>
    public void ResetInferenceStates()
    {
        ClearInferenceStates();
    }

    // === Helper: One-hot ===
    private float[] OneHot(int index, int size)
    {
        float[] arr = new float[size];
        // An out-of-range index leaves the vector all zeros. For example, OneHot(5, 4) gives [0,
        // 0, 0, 0], which then trains toward zero on every output.
        if (index >= 0 && index < size)
            arr[index] = 1f;
        return arr;
    }

    // === Accessors ===
    public bool IsModelInitialized => _modelInitialized;
    public bool IsTraining => _trainingInFlight;
    public int Steps => _steps;
    public string ModelId => _modelId;
    public string Version => _version;
}
