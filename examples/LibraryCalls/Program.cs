// The library calls that nothing in the game makes, run once each: the Paragon benchmark and
// telemetry, Paragon's phase list, and LoomModelBuilder's create/train/evaluate/forward/load.
using System;
using System.IO;
using Godot;
using LoomInterop;
using ParagonInterop;
using ParagonRuntime;

var bench = new ParagonBench();
bench.RunAll();
GD.Print(bench.ResultsJson);

var report = ParagonTelemetry.RunTelemetry("");
string reportPath = ParagonTelemetry.SaveReportToHome(report);
GD.Print($"Telemetry report: {reportPath}");
GD.Print(File.ReadAllText(reportPath));

Paragon.PrintPhases();

// OR, on a 2-8-1 network (separable, so every random start learns it).
string modelPath = "user://example_or.json";
LoomModelBuilder.CreateAndSaveDenseNetwork(new[] { 2, 8, 1 }, new[] { "tanh", "tanh", "sigmoid" }, modelPath);
float[][] inputs = { new[] { 0f, 0f }, new[] { 0f, 1f }, new[] { 1f, 0f }, new[] { 1f, 1f } };
float[] expected = { 0f, 1f, 1f, 1f };
var batches = new object[inputs.Length];
for (int i = 0; i < inputs.Length; i++) batches[i] = new { Input = inputs[i], Output = new[] { expected[i] } };
LoomModelBuilder.TrainNetwork(batches, epochs: 2000, learningRate: 0.5f, verbose: false);
GD.Print("Evaluate: " + LoomModelBuilder.EvaluateNetwork(inputs, expected));
foreach (var x in inputs) GD.Print($"Forward {x[0]} or {x[1]} = {LoomModelBuilder.Forward(x)[0]:F3}");
LoomModelBuilder.LoadModelFromFile(modelPath);
GD.Print($"Forward after loading the untrained file: {LoomModelBuilder.Forward(inputs[1])[0]:F3}");
