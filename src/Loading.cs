/*
 * Plays a timed splash fade on the main thread while a background task probes the platform, builds
 * a small test network through LoomInterop and runs it on the CPU. _Ready starts the check before
 * awaiting the tween, then waits for both before switching to LoadScene. The background code
 * writes to controls only through CallDeferred, so the changes are applied on the main thread. One
 * cancellation source is shared by the check and _ExitTree.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

public partial class Loading : Control
{
	[Export] private PackedScene LoadScene;

	/// <summary>
	/// All durations are in seconds and run one after another, so the defaults give 0.5 + 1.5 + 1.5
	/// + 1.5 + 5.5 = 10.5 s before _Ready moves on.
	/// </summary>
	[Export] private float InTime = 0.5f;

	[Export] private float FadeInTime = 1.5f;

	[Export] private float PauseTime = 1.5f;

	[Export] private float FadeOutTime = 1.5f;

	[Export] private float OutTime = 5.5f;

	[Export] private TextureRect SplashScreen;

	[Export] private AudioStreamPlayer2D Startup;

	// UI
	[Export] private CheckBox CpuOk;
	[Export] private CheckBox GpuOk;
	[Export] private Label Status;
	[Export] private Label CpuOutput;
	[Export] private Label GpuOutput;
	[Export] private Label OsCheck;

	/// <summary>
	/// One source per node; its token reaches the CPU test and its Task.Run, and _ExitTree cancels
	/// it.
	/// </summary>
	private CancellationTokenSource _cts = new();

	/// <summary>
	/// Godot does not await _Ready, so any exception from the AI task must be caught here; nothing
	/// else would observe it.
	/// </summary>
	public override async void _Ready()
	{
		// Start AI init off-thread and concurrently with the fade animation.
		var aiTask = CheckAiAsync(_cts.Token);

		// Splash/fade runs on the main thread.
		await FadeAsync();

		// Wait for the AI check before switching scenes.
		try { await aiTask; } catch { /* already logged in CheckAiAsync */ }

		// The scene changes only after both the fade and the AI check have finished, whichever
		// takes longer.
		if (LoadScene != null)
			GetTree().ChangeSceneToPacked(LoadScene);
		else
			GD.PushWarning("LoadScene not set on Loading.cs");
	}

	public override void _ExitTree()
	{
		// Cancel has to come before Dispose, because cancelling a disposed source throws
		// ObjectDisposedException.
		_cts.Cancel();
		_cts.Dispose();
	}

	// ----------------------- FADE SEQUENCE (MAIN THREAD) -----------------------

	private async Task FadeAsync()
	{
		// Hide splash initially
		if (SplashScreen != null)
		{
			// Modulate is a struct property, so its alpha cannot be set in place; it is copied,
			// changed and assigned back.
			var c = SplashScreen.Modulate;
			c.A = 0;
			SplashScreen.Modulate = c;
		}

		// Play startup sound
		Startup?.Play();

		// Tweeners added to one tween run in sequence by default, so each interval or fade below
		// starts when the previous one ends.
		var tween = CreateTween();

		// Wait
		tween.TweenInterval(InTime);

		// Fade in
		if (SplashScreen != null)
			tween.TweenProperty(SplashScreen, "modulate:a", 1.0f, FadeInTime);

		// Pause with splash visible
		tween.TweenInterval(PauseTime);

		// Fade out
		if (SplashScreen != null)
			tween.TweenProperty(SplashScreen, "modulate:a", 0.0f, FadeOutTime);

		// Final wait
		tween.TweenInterval(OutTime);

		// Wait until tween completes
		await ToSignal(tween, Tween.SignalName.Finished);
	}

	// ----------------------- AI CHECK (BACKGROUND) -----------------------

	private async Task CheckAiAsync(CancellationToken token)
	{
		// A failed probe is shown in the OS label and does not stop the network check that
		// follows.
		try
		{
			var path = LoomInterop.Loom.DebugLibPath();
			var exists = System.IO.File.Exists(path);

			ShowPlatformProbe(path, exists);
		}
		catch (Exception e)
		{
			ShowPlatformProbe("<error: " + e.Message + ">", false);
		}

		SafeSetStatus("Loading neural networks…");

		bool cpu = false, gpu = false;

		// If the CPU step is cancelled, the GPU step and the final status message are both
		// skipped.
		try
		{
			// ---- CPU Loom init via LoomInterop ----
			// The P/Invoke can take time, so run it off the main thread:
			cpu = await Task.Run(() => TryInitCpu(token), token);

			// The deferred call updates the checkbox correctly whichever thread resumes after the
			// await.
			SafeSetCheckbox(CpuOk, cpu, cpu ? "CPU NN loaded" : "CPU NN failed");

			// ---- GPU ----
			gpu = await Task.Run(() => TryInitGpu(token), token);

			SafeSetCheckbox(GpuOk, gpu, gpu ? "GPU NN loaded" : "GPU NN failed");

			SafeSetStatus("AI compatibility check complete.");
		}
		catch (OperationCanceledException)
		{
			// Loading was cancelled; nothing to do.
		}
		catch (Exception e)
		{
			GD.PrintErr($"AI init error: {e}");
			SafeSetStatus("AI init error — check logs.");
		}
	}

	/// <summary>
	/// Builds a batch with one row of n values, each 0.5; for example, n = 3 gives [[0.5, 0.5,
	/// 0.5]].
	/// </summary>
	private static float[][] MkInput(int n)
	{
		var v = new float[n];
		for (int i = 0; i < n; i++)
			v[i] = 0.5f;
		return new[] { v };
	}

	/// <summary>
	/// Returns true only if the creation reply has no "error" property and the forward passes and
	/// parsing finish without throwing; any exception becomes false and its message is shown in
	/// CpuOutput.
	/// </summary>
	private bool TryInitCpu(CancellationToken token)
	{
		try
		{
			token.ThrowIfCancellationRequested();

			// Create a simple 784→128→64→10 network for testing
			GD.Print("[Loading] Creating Loom network for CPU test...");
			
			// JsonSerializer keeps these property names as written by default, so the keys include
			// layerList and input_size.
			var netConfig = new {
				type = 1,
				layers = 2,
				act = 2,
				depth = 3,
				layerList = new[] {
					new { type = "dense", input_size = 784, output_size = 128, activation = "relu" },
					new { type = "dense", input_size = 128, output_size = 64, activation = "relu" },
					new { type = "dense", input_size = 64, output_size = 10, activation = "softmax" }
				}
			};
			
			var json = System.Text.Json.JsonSerializer.Serialize(netConfig);
			var netResult = LoomInterop.Loom.CreateLoomNetwork(json);
			
			// Check if network creation succeeded
			using var netDoc = System.Text.Json.JsonDocument.Parse(netResult);
			// A reply that is not JSON makes Parse throw, and the catch below reports that as a
			// failure.
			if (netDoc.RootElement.TryGetProperty("error", out var error))
			{
				GD.PrintErr("[Loading] Failed to create network: " + error.GetString());
				return false;
			}
			
			GD.Print("[Loading] Network created successfully");

			var inputs = MkInput(784);
			GD.Print("[Loading] Running forward passes on CPU...");

			string framesJson = "";
			// Each pass overwrites framesJson, so only the fifth result is parsed.
			for (int i = 0; i < 5; i++)
			{
				framesJson = LoomInterop.Loom.LoomForward(inputs[0]);
			}

			GD.Print("[Loading] Forward result: " + framesJson);
			var first = ParseFirst(framesJson, 5);
			GD.Print($"[Loading] Parsed {first.Count} values");

			// Each value is shown with four decimals, for example 0.1 as 0.1000, formatted in the
			// current culture.
			SafeSetOutput(CpuOutput, "CPU: " + string.Join(", ", first.Select(v => v.ToString("F4"))));
			return true;
		}
		catch (Exception e)
		{
			GD.PrintErr($"CPU init error: {e.GetType().Name}: {e.Message}\nStack: {e.StackTrace}");
			SafeSetOutput(CpuOutput, "CPU: " + e.Message);
			return false;
		}
	}

	/// <summary>
	/// Calls no native code; it only sets the label and always reports success.
	/// </summary>
	private bool TryInitGpu(CancellationToken token)
	{
		// Give user feedback that GPU support is in development
		SafeSetOutput(GpuOutput, "GPU: In Development");

		return true;
	}

	private static void SimulateWork(int ms, CancellationToken token)
	{
		Task.Delay(ms, token).Wait(token);
	}

	// ----------------------- THREAD-SAFE UI UPDATES -----------------------

	private void SafeSetCheckbox(CheckBox box, bool pressed, string text)
	{
		// A control that was not assigned is skipped, so nothing throws on the worker thread.
		if (box == null) return;
		CallDeferred(nameof(_SetCheckboxDeferred), box, pressed, text);
	}

	private void SafeSetStatus(string text)
	{
		if (Status == null) return;
		CallDeferred(nameof(_SetStatusDeferred), text);
	}

	private void _SetCheckboxDeferred(CheckBox box, bool pressed, string text)
	{
		box.ButtonPressed = pressed;
		// An empty text leaves the caption as it is and changes only the pressed state.
		if (!string.IsNullOrEmpty(text))
			box.Text = text;
	}

	private void _SetStatusDeferred(string text)
	{
		Status.Text = text;
	}

	/// <summary>
	/// Splits on brackets, commas and spaces, and keeps tokens that parse as invariant-culture
	/// floats until it has n of them. For example, {"out":[1,2]} yields 1 and 2, because the key
	/// token does not parse. Empty input gives an empty list.
	/// </summary>
	private static List<float> ParseFirst(string json, int n)
	{
		var vals = new List<float>();
		// Very naive: grab all floats in first array until n found
		foreach (var tok in json.Split(new[] { '[', ']', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
			if (float.TryParse(tok, NumberStyles.Float, CultureInfo.InvariantCulture, out var f))
			{
				vals.Add(f);
				if (vals.Count >= n)
					break;
			}
		return vals;
	}

	private void SafeSetOutput(Label label, string text)
	{
		if (label == null) return;
		CallDeferred(nameof(_SetOutputDeferred), label, text);
	}

	private void _SetOutputDeferred(Label label, string text)
	{
		label.Text = text;
	}

	private void ShowPlatformProbe(string chosenPath, bool exists)
	{
		var os = OS.GetName(); // e.g., Windows, Linux, macOS
		var arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(); // e.g., X64, Arm64

		var info = $"OS: {os}\n" +
				   $"Arch: {arch}\n" +
				   $"Chosen Path:\n{chosenPath}\n" +
				   $"Exists: {exists}";

		// Deferred because the method is called from the async check.
		CallDeferred(nameof(_SetOutputDeferred), OsCheck, info);
	}

}
