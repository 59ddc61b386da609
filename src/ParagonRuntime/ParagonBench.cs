/*
 * Benchmarks one feed-forward network per size case on CPU and then on GPU through the Paragon
 * interop layer, and keeps the timings and output samples in Results. RunAll walks a fixed list of
 * cases, and RunCase builds, perturbs, times and frees one network each. Both backends use the
 * same handle, input and run count, so their timings and outputs can be compared directly.
 * CompareOutputs reads the two JSON outputs and sets the first values side by side. Everything is
 * also printed through GD, and the full result list is printed as indented JSON at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Godot;
using ParagonInterop;

namespace ParagonRuntime
{
    public class ParagonBench
    {
        /// <summary>
        /// Hidden is the width of every hidden layer, and HiddenLayers is how many of them there
        /// are.
        /// </summary>
        public record Case(string Name, int Hidden, int HiddenLayers);

        public record BenchResult(
            string Name,
            int Hidden,
            int HiddenLayers,
            double CpuTime,
            double GpuTime,
            double Speedup,
            double EstMB,
            double CpuInfPerSec,
            double GpuInfPerSec,
            List<(float, float, float)> Samples);

        /// <summary>
        /// Only RunAll adds to this list, so each call appends another full set of ten cases.
        /// </summary>
        public List<BenchResult> Results { get; private set; } = new List<BenchResult>();

        public string ResultsJson
        {
            get
            {
                // IncludeFields is set because the Samples tuples keep their values in fields, not
                // properties.
                var options = new JsonSerializerOptions { WriteIndented = true, IncludeFields = true };
                return JsonSerializer.Serialize(Results, options);
            }
        }

        public void RunAll()
        {
            GD.Print("Simple Paragon CPU vs GPU Benchmark (C# / Godot)");
            GD.Print("==============================================");

            var cases = new List<Case>
            {
                new Case("S1", 64, 1),
                new Case("S2", 128, 1),
                new Case("S3", 256, 1),
                new Case("M1", 256, 2),
                new Case("M2", 384, 2),
                new Case("M3", 512, 2),
                new Case("L1", 768, 3),
                new Case("L2", 1024, 3),
                new Case("XL1", 1536, 4),
                new Case("XL2", 2048, 4),
            };

            foreach (var c in cases)
            {
                // Each case uses 784 inputs, 10 outputs and 100 timed runs.
                var res = RunCase(c, 784, 10, 100);
                Results.Add(res);
            }

            GD.Print("\n=== JSON Summary ===");
            GD.Print(ResultsJson);
        }

        private BenchResult RunCase(Case c, int inDim, int outDim, int runs)
        {
            // One input layer, the hidden layers and one output layer. M1 has 2 hidden layers, so
            // it gives 4, and actRaw and selfReg each get one entry per layer.
            int layerCount = 1 + c.HiddenLayers + 1;

            var topology = new List<(int, int)>();
            topology.Add((inDim, 1));
            for (int i = 0; i < c.HiddenLayers; i++)
                topology.Add((c.Hidden, 1));
            topology.Add((outDim, 1));

            var actRaw = System.Linq.Enumerable.Repeat("relu", layerCount).ToArray();
            var selfReg = System.Linq.Enumerable.Repeat(true, layerCount).ToArray();

            double vramMB = EstimateVRAM(inDim, c.Hidden, c.HiddenLayers, outDim);

            GD.Print($"\n=== Case: {c.Name} ===");
            GD.Print($"Shape: {inDim} → {string.Join(" → ", System.Linq.Enumerable.Repeat(c.Hidden, c.HiddenLayers))} → {outDim}   (~weights {vramMB:F2} MB)");

            long handle = Paragon.NewNetwork(topology.ToArray(), actRaw, selfReg, true);
            Paragon.Call(handle, "PerturbWeights", new object[] { 0.1, 42 });

            var input = MakeInput(inDim);

            //cpu bench
            GD.Print("\nCPU:");
            // Warmup comes before timing on each backend, so the first-call cost stays out of
            // Measure.
            Paragon.Call(handle, "DisableGPU", Array.Empty<object>());
            Warmup(handle, input, count: 10);
            double cpuTime = Measure(handle, input, runs);
            // Runs per second over the whole timed loop. For example, 100 runs in 0.05 s gives
            // 2000 inf/s.
            double cpuInfPerSec = runs / cpuTime;
            GD.Print($"  time  {cpuTime:F6}s  ({cpuInfPerSec:F1} inf/s)");

            // This is read before the backend switch, so it holds the result of the last CPU
            // forward pass.
            string cpuOutJson = Paragon.Call(handle, "ExtractOutput", Array.Empty<object>());

            // gpu bench
            GD.Print("\nGPU:");
            Paragon.Call(handle, "EnableGPU", Array.Empty<object>());
            Warmup(handle, input, count: 10);
            double gpuTime = Measure(handle, input, runs);
            double gpuInfPerSec = runs / gpuTime;
            // A value above 1 means the GPU loop finished faster than the CPU loop.
            double speedup = cpuTime / gpuTime;
            GD.Print($"  time  {gpuTime:F6}s  ({gpuInfPerSec:F1} inf/s)");
            GD.Print($"  speed-up {speedup:F2}x");

            string gpuOutJson = Paragon.Call(handle, "ExtractOutput", Array.Empty<object>());
            var samples = CompareOutputs(cpuOutJson, gpuOutJson);

            // The handle is freed only after both outputs have been extracted.
            Paragon.Free(handle);

            return new BenchResult(
                c.Name,
                c.Hidden,
                c.HiddenLayers,
                cpuTime,
                gpuTime,
                speedup,
                vramMB,
                cpuInfPerSec,
                gpuInfPerSec,
                samples
            );
        }

        /// <summary>
        /// Wall-clock seconds for the whole loop of forward calls on one fixed input, not the time
        /// per call.
        /// </summary>
        private static double Measure(long handle, float[][] input, int runs)
        {
            var sw = Stopwatch.StartNew();
            for (int i = 0; i < runs; i++)
                Paragon.Call(handle, "Forward", new object[] { input });
            sw.Stop();
            return sw.Elapsed.TotalSeconds;
        }

        private static void Warmup(long handle, float[][] input, int count)
        {
            for (int i = 0; i < count; i++)
                Paragon.Call(handle, "Forward", new object[] { input });
        }

        /// <summary>
        /// The fixed seed gives the same single row of n values in [0, 1) for every case and
        /// backend.
        /// </summary>
        private static float[][] MakeInput(int n)
        {
            var rnd = new Random(42);
            var flat = new float[n];
            for (int i = 0; i < n; i++)
                flat[i] = (float)rnd.NextDouble();
            return new[] { flat };
        }

        /// <summary>
        /// Counts 4-byte weights and biases and returns MiB. For S1 (784, 64, 1 layer, 10): 784·64
        /// + 64·10 + 64 + 10 = 50890 elements, which is 203560 bytes, about 0.19 MB.
        /// </summary>
        private static double EstimateVRAM(int inDim, int hidden, int hiddenLayers, int outDim)
        {
            double countElements = (double)inDim * hidden;

            // Hidden-to-hidden matrices exist only between consecutive hidden layers.
            if (hiddenLayers > 1)
                countElements += (hiddenLayers - 1) * hidden * hidden;

            countElements += (double)hidden * outDim;
            // Biases: one per hidden unit plus one per output.
            countElements += hiddenLayers * hidden + outDim;

            double bytes = countElements * 4.0;

            return bytes / (1024.0 * 1024.0);
        }

        private static List<(float cpu, float gpu, float diff)> CompareOutputs(
            string cpuJson, string gpuJson)
        {
            // This list stays empty, or holds only the rows added so far, when parsing or
            // comparison throws, because the catch still returns it.
            var list = new List<(float, float, float)>();
            try
            {
                var cpuDoc = JsonDocument.Parse(cpuJson);
                var gpuDoc = JsonDocument.Parse(gpuJson);

                var firstCpu = ExtractFirstN(cpuDoc, n: 10);
                var firstGpu = ExtractFirstN(gpuDoc, n: 10);

                GD.Print("\nIdx |    CPU     |    GPU     | Δ");
                GD.Print("----+-----------+-----------+-----------");
                int matches = 0;
                for (int i = 0; i < firstCpu.Count; i++)
                {
                    float diff = Math.Abs(firstCpu[i] - firstGpu[i]);
                    GD.Print($"{i,3} | {firstCpu[i],9:F5} | {firstGpu[i],9:F5} | {diff,9:F5}");
                    list.Add((firstCpu[i], firstGpu[i], diff));
                    // A row counts as a match when the absolute difference is below 1e-4.
                    if (diff < 1e-4f) matches++;
                }
                GD.Print($"\nMatch within 1e-4: {matches}/10");
            }
            catch (Exception e)
            {
                GD.PrintErr("[CompareOutputs] JSON parse error: " + e.Message);
            }
            return list;
        }


        private static List<float> ExtractFirstN(JsonDocument doc, int n)
        {
            var result = new List<float>();
            // Takes the JSON text of the root and scans it as flat text, so numbers at any nesting
            // depth are read in order.
            string raw = doc.RootElement.ToString();

            foreach (var token in raw.Split(new[] { '[', ']', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Tokens that are not invariant-culture floats, such as keys or strings, are
                // skipped. For "[[0.1, 0.2]]" this yields 0.1 and 0.2.
                if (float.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                {
                    result.Add(f);
                    if (result.Count >= n) break;
                }
            }
            return result;
        }
    }
}
