/*
 * Loads a platform-specific native library at runtime and exposes a few of its exports as managed
 * calls. GetLibPath picks the library file from the OS and process architecture, EnsureLoaded
 * loads it once into the shared _libHandle, and Bind looks up a named export and wraps it in a
 * delegate. The three delegates are bound lazily, so the library is first loaded when NewNetwork,
 * Call or Free is first used. Arguments cross the boundary as NUL-terminated UTF-8 JSON, and
 * returned C strings are read back with Steal.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Godot;
using FileAccess = Godot.FileAccess;

namespace ParagonInterop
{
	public static class Paragon {
		const string LibExtDesktop = ".dll";
		const string LibExtLinux   = ".so";
		const string LibExtMac     = ".dylib";
		const string LibExtAndroid = ".so";
		const string LibExtiOS     = ".dylib";

		/// <summary>
		/// Set by EnsureLoaded; stays zero until a load succeeds and is reset to zero when a load
		/// throws.
		/// </summary>
		static nint _libHandle = IntPtr.Zero;
		/// <summary>
		/// Guards EnsureLoaded so a successful load happens at most once; a failed load leaves it
		/// false, so the next EnsureLoaded call tries again.
		/// </summary>
		static bool _loaded = false;
		/// <summary>
		/// Written at the end of GetLibPath; the Android branch called without
		/// resolveForAndroidLoad returns before reaching it.
		/// </summary>
		static string _lastResolvedPath = "";
		public static string DebugLibPath() {
			// this will run the same resolution and/or Android file-copy the EnsureLoaded() does
			return GetLibPath(resolveForAndroidLoad: true);
		}

		// Resolve the native library path
		static string GetLibPath(bool resolveForAndroidLoad = false) {
			string baseRes = "res://teleport";
			// ProcessArchitecture values such as X64 or Arm64 become x64/arm64 after ToLower; the
			// switch maps them onto the amd64/arm64 tags used in folder names, and any other value
			// passes through unchanged, e.g. x86 stays x86.
			string arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLower();

			string archName = arch switch {
				"x64" or "amd64" => "amd64",
				"arm64" or "aarch64" => "arm64",
				_ => arch
			};

			var platform = DetectPlatform();

			string libRelativePath;
			string libFullPath;

			switch (platform) {
				case "windows":
					// Windows always uses the amd64 build, whatever archName is.
					libRelativePath = Path.Combine(baseRes, "windows_amd64", $"teleport_amd64_windows{LibExtDesktop}");
					libFullPath = ProjectSettings.GlobalizePath(libRelativePath);
					break;

				case "macos":
					libRelativePath = Path.Combine(baseRes, $"darwin_{archName}", $"teleport_{archName}_darwin{LibExtMac}");
					var univPath = Path.Combine(baseRes, "darwin_universal", $"teleport_universal_darwin{LibExtMac}");
					libFullPath = File.Exists(ProjectSettings.GlobalizePath(libRelativePath))
						? libRelativePath
						: univPath;
					libFullPath = ProjectSettings.GlobalizePath(libFullPath);
					break;

				case "linux":
					libRelativePath = Path.Combine(baseRes, $"linux_{archName}", $"teleport_{archName}_linux{LibExtLinux}");
					libFullPath = ProjectSettings.GlobalizePath(libRelativePath);
					break;

				case "android":
				{
					// Android always uses the arm64 build.
					libRelativePath = Path.Combine(baseRes, "android_arm64", $"teleport_android_arm64{LibExtAndroid}");
					if (!resolveForAndroidLoad) return libRelativePath;
					string userTarget = "user://libteleport.so";

					// Handle PCK resource
					using var src = Godot.FileAccess.Open(libRelativePath, Godot.FileAccess.ModeFlags.Read);
					if (src == null) throw new FileNotFoundException("Resource not found: " + libRelativePath);

					using var dst = Godot.FileAccess.Open(userTarget, Godot.FileAccess.ModeFlags.Write);
					// Reads the whole library into one buffer; an empty result is treated as a
					// packaging error instead of writing a zero-byte library.
					var buf = src.GetBuffer((long)src.GetLength());
					if (buf.Length == 0) throw new InvalidOperationException("Source .so is empty—check build/bundle");

					dst.StoreBuffer(buf);
					libFullPath = ProjectSettings.GlobalizePath(userTarget);
					GD.Print($"[Paragon] Copied {buf.Length} bytes to {libFullPath}");
					break;
				}
				case "ios":
					libRelativePath = Path.Combine(baseRes, "ios_arm64", $"teleport_arm64_ios{LibExtiOS}");
					libFullPath = ProjectSettings.GlobalizePath(libRelativePath);
					break;

				default:
					throw new PlatformNotSupportedException($"Unsupported OS: {platform} ({archName})");
			}

			_lastResolvedPath = libFullPath;
			return libFullPath;
		}

		// Detect platform name tag
		static string DetectPlatform() {
			try {
				// Godot's OS name is checked first; if it throws or matches none of the tags, the
				// runtime's OperatingSystem checks decide, and anything still unmatched becomes
				// unknown, which GetLibPath rejects.
				var engine = Godot.OS.GetName().ToLower();
				if (engine.Contains("android")) return "android";
				if (engine.Contains("ios")) return "ios";
				if (engine.Contains("mac")) return "macos";
				if (engine.Contains("windows")) return "windows";
				if (engine.Contains("linux")) return "linux";
			} catch { }
			if (OperatingSystem.IsAndroid()) return "android";
			if (OperatingSystem.IsIOS()) return "ios";
			if (OperatingSystem.IsMacOS()) return "macos";
			if (OperatingSystem.IsWindows()) return "windows";
			if (OperatingSystem.IsLinux()) return "linux";
			return "unknown";
		}

		static void EnsureLoaded() {
			if (_loaded) return;

			try {
				// Any failure here (missing resource, empty file, load error) is logged and
				// rethrown, so the lazy binder that triggered it fails too.
				string libPath = GetLibPath(resolveForAndroidLoad: true);
				GD.Print("[Paragon] Attempting NativeLibrary.Load: " + libPath);

				_libHandle = NativeLibrary.Load(libPath);
				GD.Print($"[Paragon] NativeLibrary.Load SUCCESS - handle: {_libHandle}");

				_loaded = true;
			} catch (Exception ex) {
				GD.PrintErr($"[Paragon] NativeLibrary.Load FAILED: {ex.GetType().Name}: {ex.Message}");
				_libHandle = IntPtr.Zero;
				throw;
			}
		}

		/// <summary>
		/// Loads the library if needed, then resolves the export by name; a missing symbol throws
		/// MissingMethodException rather than returning a null delegate.
		/// </summary>
		static T Bind<T>(string name) where T : Delegate {
			EnsureLoaded();
			GD.Print("[Paragon] Binding symbol: " + name);

			if (!NativeLibrary.TryGetExport(_libHandle, name, out var ptr)) {
				GD.PrintErr($"[Paragon] TryGetExport FAILED for '{name}' - symbols missing in .so?");
				throw new MissingMethodException("Symbol not found: " + name);
			}

			GD.Print($"[Paragon] Bind SUCCESS for {name} - ptr: {ptr}");
			return Marshal.GetDelegateForFunctionPointer<T>(ptr);
		}



		/// <summary>
		/// Copies the returned C string as UTF-8; a null pointer or a null result becomes an empty
		/// string.
		/// </summary>
		static string Steal(nint ptr) => ptr == IntPtr.Zero ? "" : Marshal.PtrToStringUTF8(ptr) ?? "";

		/// <summary>
		/// Appends a zero byte so the native side can read the buffer as a C string, e.g. new[] {
		/// true } becomes the bytes of [true] followed by 0.
		/// </summary>
		static byte[] Json(object obj) {
			var json = JsonSerializer.Serialize(obj);
			var utf8 = Encoding.UTF8.GetBytes(json);
			return utf8.Concat(new byte[] { 0 }).ToArray();
		}

		// handle parser
		static int? ParseHandle(string txt) {
			// Accepts {"handle":n}, {"result":{"handle":n}} or a bare integer; malformed JSON or a
			// non-object root falls through to the plain integer parse, e.g. " 7 " gives 7, and
			// anything else gives null.
			try {
				using var doc = JsonDocument.Parse(txt);
				if (doc.RootElement.TryGetProperty("handle", out var h) && h.TryGetInt32(out var v))
					return v;
				if (doc.RootElement.TryGetProperty("result", out var r) &&
					r.TryGetProperty("handle", out var h2) && h2.TryGetInt32(out var v2))
					return v2;
			} catch {}
			return int.TryParse(txt.Trim(), out var vi) ? vi : null;
		}

		// Lazy delegate binders
		static readonly Lazy<ParagonCallDelegate> CALL =
			new Lazy<ParagonCallDelegate>(() => Bind<ParagonCallDelegate>("Paragon_Call"));
		/// <summary>
		/// Each binder runs its factory on first Value access and caches the delegate; with Lazy's
		/// default mode a thrown exception is cached as well, so a failed bind keeps failing
		/// without retrying.
		/// </summary>
		static readonly Lazy<ParagonNewNetworkDelegate> NEW =
			new Lazy<ParagonNewNetworkDelegate>(() => Bind<ParagonNewNetworkDelegate>("Paragon_NewNetworkFloat32"));
		/// <summary>
		/// FREE turns a bind failure into a null delegate, which Free checks, so releasing a handle
		/// does nothing when the export is absent.
		/// </summary>
		static readonly Lazy<ParagonFreeDelegate> FREE =
			new Lazy<ParagonFreeDelegate>(() => { try { return Bind<ParagonFreeDelegate>("Paragon_Free"); } catch { return null!; } });
        // --- public high-level helpers ---------------

        /// <summary>
        /// Create a network. `trainable[i]` tells the runtime whether the i-th layer should update.
        /// </summary>
        public static long NewNetwork((int In, int Out)[] shapes,
                              string[]  activations,
                              bool[]    trainable,
                              bool      useGpu)
        {
            // Each shape becomes an {input, output} object, so (1, 1) serializes as
            // {"input":1,"output":1}; the three arrays go as separate JSON buffers and the debug
            // flag is always false.
            var layers = new object[shapes.Length];
            for (int i = 0; i < shapes.Length; i++)
                layers[i] = new { input = shapes[i].In, output = shapes[i].Out };

            string txt = Steal( NEW.Value(Json(layers),
                                        Json(activations),   // string[] → JSON
                                        Json(trainable),     // bool[]  → JSON
                                        useGpu,false) );
            // A reply without a handle, such as an error message, is put into the exception text.
            int? h = ParseHandle(txt);
            if (h is null) throw new Exception("NewNetwork failed: " + txt);
            return h.Value;
        }


		/// <summary>
		/// Sends the method name and JSON-encoded args for the handle and returns the native reply
		/// as text; args is serialized as given, so an empty array is sent as [].
		/// </summary>
		public static string Call(long handle, string method, object args) {
			// NUL-terminated, like the JSON, so the native side reads the name as a C string.
			var nameUtf8 = Encoding.UTF8.GetBytes(method + "\0");
			var jsonUtf8 = Json(args);
			return Steal(CALL.Value(handle, nameUtf8, jsonUtf8));
		}

		public static void Free(long handle) {
			if (FREE.Value != null) FREE.Value(handle);
		}

		public static void PrintPhases() {
			// Builds a one-layer 1→1 linear CPU network only to obtain a handle for the query, and
			// frees it afterwards.
			long h = NewNetwork(new[] { (1, 1) }, new[] { "linear" }, new[] { true },false);
			string json = Call(h, "GetphaseMethodsJSON", Array.Empty<object>());
			Godot.GD.Print(json);
			Free(h);
		}

		/// <summary>
		/// Each byte[] is passed as a pointer to its data, which is why every buffer carries its
		/// own trailing zero.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate nint ParagonCallDelegate(long handle, byte[] name, byte[] args);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate void ParagonFreeDelegate(long handle);

		/// <summary>
		/// Parameter order matches the NEW call in NewNetwork: layers, activations, trainable, GPU
		/// flag, debug flag.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate nint ParagonNewNetworkDelegate(byte[] layers, byte[] activations, byte[] trainable, bool useGpu, bool debug);

	}
}
