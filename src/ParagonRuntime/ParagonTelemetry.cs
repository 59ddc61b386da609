/*
 * Builds a local report of hardware and environment details and can write it as JSON to the user's
 * home folder. RunTelemetry calls CollectSystemInfo, hashes selected fields into a machine ID with
 * HashSystemInfo, and wraps both in a TelemetryReport. CollectSystemInfo fills SystemInfo from
 * managed APIs, /proc files and lspci, then asks the native library for GPU details through
 * Paragon.Call and lets a parsed answer override the lspci result. The probes catch their own
 * failures and fall back to placeholders such as "Unknown CPU", 0 or an empty string, so one bad
 * source does not stop collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Godot;
using ParagonInterop;

namespace ParagonRuntime
{
    // ======================================================================
    //  Telemetry Collector.
    // ======================================================================
   public static class ParagonTelemetry
    {
        public enum TelemetrySource { Native, WasmBun, WasmIonic }

        /// <summary>
        /// Serialized with System.Text.Json defaults, so properties keep their PascalCase names and
        /// Source is written as its number (Native = 0) because no string enum converter is set.
        /// </summary>
        public sealed class TelemetryReport
        {
            public string Version      { get; set; } = "1.0.0";
            public TelemetrySource Source { get; set; } = TelemetrySource.Native;
            /// <summary>
            /// Filled by HashSystemInfo with 32 lowercase hex characters; identical hardware fields
            /// give identical IDs.
            /// </summary>
            public string MachineID    { get; set; } = "";   // unique hash
            public SystemInfo System   { get; set; } = new();
            public string FromHost     { get; set; } = "";
            public List<string> ModelsUsed { get; set; } = new();
            /// <summary>
            /// Both are UTC; RunTelemetry reads EndedAt after collection, so the pair spans the
            /// probing.
            /// </summary>
            public DateTime StartedAt  { get; set; }
            public DateTime EndedAt    { get; set; }
            public string Notes        { get; set; } = "";
            public string ToJSON(bool pretty = true) => JsonSerializer.Serialize(this, new JsonSerializerOptions {
                WriteIndented = pretty
            });
        }

        public sealed class SystemInfo
        {
            public string OS            { get; set; } = "";
            public string OSVersion     { get; set; } = "";
            public string Architecture  { get; set; } = "";
            public string CPUModel      { get; set; } = "";
            public string GPUModel      { get; set; } = "";
            /// <summary>
            /// One case-insensitive dictionary per GPU from the native probe; stays empty when the
            /// probe yields nothing usable.
            /// </summary>
            public List<Dictionary<string,string>> GPUs { get; set; } = new(); // full details
            public string DeviceModel   { get; set; } = "";
            /// <summary>
            /// Total memory in bytes taken from MemTotal, 0 when unavailable.
            /// </summary>
            public ulong  RAMBytes      { get; set; }
            public string UserName      { get; set; } = "";
            public string MachineName   { get; set; } = "";
            public string ToJSON(bool pretty = true) => JsonSerializer.Serialize(this, new JsonSerializerOptions {
                WriteIndented = pretty
            });
        }

        // ----------------------------------------------------

        public static TelemetryReport RunTelemetry(string _modelsDirIgnored, string notes = null)
        {
            var now = DateTime.UtcNow;
            GD.Print($"[Telemetry] Collecting system info…");

            var info = CollectSystemInfo();
            // Hashed after CollectSystemInfo returns, so the ID reflects the GPU model after any
            // native or lspci override.
            string machineID = HashSystemInfo(info);

            var report = new TelemetryReport
            {
                Version   = "1.0.0",
                Source    = TelemetrySource.Native,
                MachineID = machineID,
                System    = info,
                FromHost  = System.Environment.MachineName,
                ModelsUsed = new(),   // keep shape; models are not collected
                StartedAt = now,
                EndedAt   = DateTime.UtcNow,
                Notes     = notes ?? ""
            };

            GD.Print($"[Telemetry] Machine ID: {machineID}");
            // Integer division, e.g. 17179869184 bytes prints as 16384MB.
            GD.Print($"[Telemetry] OS={info.OS} CPU={info.CPUModel} GPU={info.GPUModel} RAM={info.RAMBytes/1024/1024}MB");
            return report;
        }

        // Save to ~/telemetry_<machineID>.json
        public static string SaveReportToHome(TelemetryReport report)
        {
            string home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
            Directory.CreateDirectory(home);
            string path = Path.Combine(home, "telemetry_" + report.MachineID + ".json");
            // WriteAllText overwrites an existing file, so repeated runs on the same hardware
            // replace the same file.
            File.WriteAllText(path, report.ToJSON());
            GD.Print($"[Telemetry] Saved → {path}");
            return path;
        }
        // ---------------- System info collectors ----------------
public static SystemInfo CollectSystemInfo()
{
    // GPUModel starts from the lspci -mm probe; the steps below may replace it.
    var info = new SystemInfo
    {
        OS           = DetectOS(),
        OSVersion    = GetOSVersion(),
        Architecture = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),
        CPUModel     = GetCPUModel(),
        GPUModel     = GetGPUModel(),
        DeviceModel  = GetDeviceModel(),
        RAMBytes     = GetTotalRAM(),
        UserName     = System.Environment.UserName,
        MachineName  = System.Environment.MachineName
    };

    // Native GPU probe (single source only)
    try
    {
        // Handle 0 is passed with an empty argument list; this call loads and binds the native
        // library on first use, so a load failure also lands in the catch below.
        var native = Paragon.Call(0, "GetAllGPUInfo", Array.Empty<object>());
        if (!string.IsNullOrWhiteSpace(native))
        {
            if (TryParseGpuInfoAny(native, out var gpus, out var modelHint))
            {
                // A parsed list replaces GPUs only when non-empty, and any non-blank hint replaces
                // the lspci model.
                if (gpus is { Count: >0 }) info.GPUs = gpus;
                if (!string.IsNullOrWhiteSpace(modelHint)) info.GPUModel = modelHint;
            }
            else
            {
                // Last resort – raw string
                if (string.IsNullOrWhiteSpace(info.GPUModel) || info.GPUModel == "Unknown GPU") info.GPUModel = native.Trim();
            }
        }
    }
    catch (Exception ex)
    {
        GD.PrintErr("[Telemetry] GPU probe failed: " + ex.Message);
    }

    // Fallback for Linux from lspci if the GPU is still unknown
    if ((info.GPUModel is "Unknown GPU" or null || info.GPUModel.Trim().Length==0) && info.OS == "Linux")
    {
        // Reached only on Linux while the model is blank or the placeholder; takes the first VGA,
        // 3D or display line.
        string lspci = LinuxLspciHint();
        if (!string.IsNullOrWhiteSpace(lspci)) info.GPUModel = lspci;
    }

    return info;
}

// Accepts JSON array of objects, object map or array of strings
private static bool TryParseGpuInfoAny(string raw, out List<Dictionary<string,string>> list, out string modelHint)
{
    // Both outs are set up front so they are defined when the method returns false.
    list = null;
    modelHint = "";

    string txt = raw.Trim();
    // A reply that is itself a JSON string literal wrapping the payload is unwrapped once; if that
    // fails the text is kept unchanged.
    if (txt.Length > 0 && txt[0] == '"' && txt[^1] == '"')
    {
        try { txt = JsonSerializer.Deserialize<string>(txt) ?? txt; } catch {}
    }

    // 1) Array of objects
    try
    {
        // Values arrive as JsonElement, whose ToString gives a string's contents without quotes
        // and other values as JSON text, e.g. 8192 becomes "8192". An empty array [] succeeds here
        // and returns true with an empty list and no hint.
        var arrObj = JsonSerializer.Deserialize<List<Dictionary<string,object>>>(txt);
        if (arrObj != null)
        {
            list = new List<Dictionary<string,string>>();
            foreach (var d in arrObj)
            {
                var dd = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in d) dd[kv.Key] = kv.Value?.ToString() ?? "";
                list.Add(dd);
            }
            if (list.Count > 0)
            {
                // The hint comes from the first GPU only, preferring name, then device, then
                // renderer; keys match case-insensitively, so "Name" also counts.
                if (list[0].TryGetValue("name", out var nm) && !string.IsNullOrWhiteSpace(nm)) modelHint = nm;
                else if (list[0].TryGetValue("device", out var dev) && !string.IsNullOrWhiteSpace(dev)) modelHint = dev;
                else if (list[0].TryGetValue("renderer", out var rdr) && !string.IsNullOrWhiteSpace(rdr)) modelHint = rdr;
            }
            return true;
        }
    } catch {}

    // 2) Object map
    try
    {
        // Reached when the text is not an array; a single JSON object is treated as one GPU.
        var obj = JsonSerializer.Deserialize<Dictionary<string,object>>(txt);
        if (obj != null)
        {
            var one = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in obj) one[kv.Key] = kv.Value?.ToString() ?? "";
            list = new List<Dictionary<string,string>>{ one };
            if (one.TryGetValue("name", out var nm) && !string.IsNullOrWhiteSpace(nm)) modelHint = nm;
            else if (one.TryGetValue("device", out var dev) && !string.IsNullOrWhiteSpace(dev)) modelHint = dev;
            else if (one.TryGetValue("renderer", out var rdr) && !string.IsNullOrWhiteSpace(rdr)) modelHint = rdr;
            return true;
        }
    } catch {}

    // 3) Array of strings
    try
    {
        var arrStr = JsonSerializer.Deserialize<List<string>>(txt);
        if (arrStr != null && arrStr.Count > 0)
        {
            list = new List<Dictionary<string,string>>();
            // Each string becomes a one-entry dictionary keyed "name", using the default
            // case-sensitive comparer, unlike the shapes above.
            foreach (var s in arrStr) list.Add(new Dictionary<string,string>{{"name", s}});
            modelHint = arrStr[0];
            return true;
        }
    } catch {}

    // Plain text, a bare number or malformed JSON ends here, and the caller may store the raw
    // reply as the model.
    return false; // treat as raw string
}

// ==========================================
// ---------------- Helpers -----------------
// ==========================================

private static string DetectOS()
{
    // Anything other than these three reports Unknown, and only "Linux" enables the lspci fallback
    // in CollectSystemInfo.
    if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)) return "Windows";
    if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX)) return "macOS";
    if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux)) return "Linux";
    return "Unknown";
}

private static string GetOSVersion()
{
    try { return System.Environment.OSVersion.ToString(); }
    catch { return "Unknown"; }
}

private static string GetCPUModel()
{
    try
    {
        // Reads /proc/cpuinfo when present; the first "model name" line wins, split at the first
        // colon only so colons inside the name survive.
        if (File.Exists("/proc/cpuinfo"))
        {
            foreach (var line in File.ReadAllLines("/proc/cpuinfo"))
                if (line.StartsWith("model name"))
                    return line.Split(':', 2)[1].Trim();
        }
        return "Unknown CPU";
    }
    catch { return "Unknown CPU"; }
}

private static string GetGPUModel()
{
    // Quick lspci probe before the native library is asked.
    try
    {
        // Runs lspci in machine-readable mode through a login shell and keeps every VGA line; ||
        // true keeps grep's no-match status from failing the command, and no output or a missing
        // shell gives Unknown GPU.
        var psi = new ProcessStartInfo("bash", "-lc \"lspci -mm | grep VGA || true\"")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        var p = Process.Start(psi);
        // Output is read to the end before WaitForExit so a full pipe cannot leave the child
        // blocked.
        string outp = p?.StandardOutput.ReadToEnd() ?? "";
        p?.WaitForExit();
        outp = outp.Trim();
        if (!string.IsNullOrWhiteSpace(outp)) return outp;
        return "Unknown GPU";
    }
    catch { return "Unknown GPU"; }
}

private static string LinuxLspciHint()
{
    try
    {
        // Uses the default lspci format, matches vga, 3d or display case-insensitively and keeps
        // only the first line; any failure gives an empty string.
        var psi = new ProcessStartInfo("bash", "-lc \"lspci | grep -i 'vga\\|3d\\|display' | head -n1 || true\"")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        var p = Process.Start(psi);
        string outp = p?.StandardOutput.ReadToEnd()?.Trim() ?? "";
        p?.WaitForExit();
        return outp;
    }
    catch { return ""; }
}

private static ulong GetTotalRAM()
{
    try
    {
        if (File.Exists("/proc/meminfo"))
        {
            foreach (var line in File.ReadAllLines("/proc/meminfo"))
            {
                if (line.StartsWith("MemTotal"))
                {
                    // MemTotal is in kB, e.g. "MemTotal:  16318256 kB" gives 16318256 * 1024 =
                    // 16709894144 bytes.
                    var parts = line.Split(':')[1].Trim().Split(' ')[0];
                    ulong kb = ulong.Parse(parts);
                    return kb * 1024;
                }
            }
        }
        // No /proc/meminfo or no MemTotal line gives 0, as does a parse error.
        return 0;
    }
    catch { return 0; }
}

private static string GetDeviceModel()
{
    // Returns the same value as MachineName.
    try { return System.Environment.MachineName; }
    catch { return "Unknown Device"; }
}

private static string HashSystemInfo(SystemInfo info)
{
    // Only OS and hardware fields feed the hash, not user or machine name, so a new OS version
    // string or a different GPU model string yields a different ID.
    string raw = $"{info.OS}|{info.OSVersion}|{info.Architecture}|{info.CPUModel}|{info.GPUModel}|{info.RAMBytes}";
    byte[] hash = System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(raw));
    // The 16-byte MD5 digest becomes 32 lowercase hex characters once the dashes are removed.
    return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
}
}
}
