/*
 * Loads the native loom library at run time and exposes its exports as static C# methods for
 * network creation, training, stepwise execution, and tokenizer and transformer text work. Each
 * export has a Cdecl delegate type and a Lazy field. The first use of that field resolves the
 * library path, loads the library once through NativeLibrary and binds the symbol, so nothing
 * native is touched until a wrapper is first called. Most exports return a pointer to a native
 * UTF-8 string, which the wrappers copy into a managed string and hand back to the library's own
 * free function. Inputs travel as marshalled strings, as float arrays with explicit lengths, or as
 * byte buffers copied into unmanaged memory that is released once the call returns.
 */
using Godot;
using System;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace LoomInterop
{
    /// <summary>
    /// All state here is static and shared by every caller: one library handle, one loaded flag and
    /// one bound delegate per export. String results are declared as IntPtr rather than string so
    /// the wrapper, not the .NET marshaller, decides how the native buffer is released.
    /// </summary>
    public static class Loom
    {
        // ---------------- P/Invoke-style structs ----------------
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate IntPtr CreateLoomNetworkDelegate([MarshalAs(UnmanagedType.LPStr)] string jsonConfig);

        /// <summary>
        /// The float array reaches native code as a bare pointer to its first element, so the
        /// element count travels separately; the wrapper always passes inputs.Length.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr LoomForwardDelegate([MarshalAs(UnmanagedType.LPArray)] float[] inputs, int length);

        /// <summary>
        /// Both arguments are JSON text marshalled as null-terminated ANSI strings that exist only
        /// for the duration of the call; the reply pointer is read and freed by PtrToStringAndFree.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate IntPtr LoomTrainDelegate(
            [MarshalAs(UnmanagedType.LPStr)] string batchesJSON,
            [MarshalAs(UnmanagedType.LPStr)] string configJSON
        );

        /// <summary>
        /// Takes only an identifier string; the text behind the returned pointer is what
        /// LoomModelBuilder checks for "error" and writes to disk.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate IntPtr LoomSaveModelDelegate([MarshalAs(UnmanagedType.LPStr)] string modelID);

        /// <summary>
        /// Argument order is model text first and identifier second, matching the LoomLoadModel
        /// wrapper below.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate IntPtr LoomLoadModelDelegate(
            [MarshalAs(UnmanagedType.LPStr)] string jsonString,
            [MarshalAs(UnmanagedType.LPStr)] string modelID
        );

        /// <summary>
        /// Both arguments are JSON arrays, produced by LoomModelBuilder.EvaluateNetwork from a
        /// float[][] and a float[].
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate IntPtr LoomEvaluateNetworkDelegate(
            [MarshalAs(UnmanagedType.LPStr)] string inputsJSON,
            [MarshalAs(UnmanagedType.LPStr)] string expectedOutputsJSON
        );

        /// <summary>
        /// Returns a 64-bit handle rather than a pointer; the step functions below take this value
        /// back, and LoomFreeStepState releases it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate long LoomInitStepStateDelegate(int inputSize);

        /// <summary>
        /// The buffer handed over by the marshaller is only guaranteed valid during the call, and
        /// there is no reply to read.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void LoomSetInputDelegate(
            long handle,
            [MarshalAs(UnmanagedType.LPArray)] float[] input,
            int length
        );

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate long LoomStepForwardDelegate(long handle);

        /// <summary>
        /// The returned string pointer is parsed by LoomGetOutput as a JSON array of numbers.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr LoomGetOutputDelegate(long handle);

        /// <summary>
        /// Gradients follow the same pointer-plus-length convention as the forward input, and the
        /// reply is a string pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr LoomStepBackwardDelegate(
            long handle,
            [MarshalAs(UnmanagedType.LPArray)] float[] gradients,
            int length
        );

        /// <summary>
        /// Takes only a learning rate; no step handle is passed.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void LoomApplyGradientsDelegate(float learningRate);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void LoomFreeStepStateDelegate(long handle);

        /// <summary>
        /// Receives the exact pointer an export returned, so strings allocated by the library are
        /// released by the library.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void FreeLoomStringDelegate(IntPtr str);

        // Accepts an int length instead of a null-terminated string
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr LoadTokenizerFromBytesDelegate(IntPtr dataPtr, int dataLen);

        // Accepts separate pointers and lengths for config and weights
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr LoadTransformerFromBytesDelegate(IntPtr configPtr, int configLen, IntPtr weightsPtr, int weightsLen);

        // Accepts IntPtr to properly marshal a null-terminated string
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr EncodeTextDelegate(IntPtr textPtr, bool addSpecialTokens);

        /// <summary>
        /// Takes a pointer to a null-terminated JSON array of token ids, which the wrapper builds
        /// with StringToHGlobalAnsi.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr DecodeTokensDelegate(IntPtr idsJSON, bool skipSpecialTokens);

        /// <summary>
        /// The prompt pointer is null-terminated UTF-8 text owned by the caller; maxTokens and
        /// temperature pass by value.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr GenerateTextDelegate(IntPtr promptPtr, int maxTokens, float temperature);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr GenerateNextTokenDelegate(IntPtr idsJSON, float temperature);

        // ---------------- Internal state ----------------
        private static nint _libHandle;
        /// <summary>
        /// Set only after NativeLibrary.Load succeeds. While it is false, each EnsureLoaded call
        /// resolves the path again and retries the load, and _libHandle holds zero after a failure.
        /// </summary>
        private static bool _loaded;
        private static string _lastResolvedPath = "";

        // Lazy initialization ensures symbols are bound only AFTER NativeLibrary loads
        private static readonly Lazy<CreateLoomNetworkDelegate> CREATE_LOOM_NETWORK =
            new(() => Bind<CreateLoomNetworkDelegate>("CreateLoomNetwork"));

        /// <summary>
        /// Each Lazy uses the default thread-safe mode, so its factory runs at most once. If Bind
        /// throws, that exception is cached and rethrown on every later Value access instead of the
        /// load being retried.
        /// </summary>
        private static readonly Lazy<LoomForwardDelegate> LOOM_FORWARD =
            new(() => Bind<LoomForwardDelegate>("LoomForward"));

        private static readonly Lazy<LoomTrainDelegate> LOOM_TRAIN =
            new(() => Bind<LoomTrainDelegate>("LoomTrain"));

        private static readonly Lazy<LoomSaveModelDelegate> LOOM_SAVE_MODEL =
            new(() => Bind<LoomSaveModelDelegate>("LoomSaveModel"));

        private static readonly Lazy<LoomLoadModelDelegate> LOOM_LOAD_MODEL =
            new(() => Bind<LoomLoadModelDelegate>("LoomLoadModel"));

        private static readonly Lazy<LoomEvaluateNetworkDelegate> LOOM_EVALUATE_NETWORK =
            new(() => Bind<LoomEvaluateNetworkDelegate>("LoomEvaluateNetwork"));

        private static readonly Lazy<LoomInitStepStateDelegate> LOOM_INIT_STEP_STATE =
            new(() => Bind<LoomInitStepStateDelegate>("LoomInitStepState"));

        private static readonly Lazy<LoomSetInputDelegate> LOOM_SET_INPUT =
            new(() => Bind<LoomSetInputDelegate>("LoomSetInput"));

        private static readonly Lazy<LoomStepForwardDelegate> LOOM_STEP_FORWARD =
            new(() => Bind<LoomStepForwardDelegate>("LoomStepForward"));

        private static readonly Lazy<LoomGetOutputDelegate> LOOM_GET_OUTPUT =
            new(() => Bind<LoomGetOutputDelegate>("LoomGetOutput"));

        private static readonly Lazy<LoomStepBackwardDelegate> LOOM_STEP_BACKWARD =
            new(() => Bind<LoomStepBackwardDelegate>("LoomStepBackward"));

        private static readonly Lazy<LoomApplyGradientsDelegate> LOOM_APPLY_GRADIENTS =
            new(() => Bind<LoomApplyGradientsDelegate>("LoomApplyGradients"));

        private static readonly Lazy<LoomFreeStepStateDelegate> LOOM_FREE_STEP_STATE =
            new(() => Bind<LoomFreeStepStateDelegate>("LoomFreeStepState"));

        /// <summary>
        /// Bound the first time PtrToStringAndFree receives a non-zero pointer; a failure to bind
        /// it is swallowed there.
        /// </summary>
        private static readonly Lazy<FreeLoomStringDelegate> FREE_LOOM_STRING =
            new(() => Bind<FreeLoomStringDelegate>("FreeLoomString"));

        private static readonly Lazy<LoadTokenizerFromBytesDelegate> LOAD_TOKENIZER =
            new(() => Bind<LoadTokenizerFromBytesDelegate>("LoadTokenizerFromBytes"));

        private static readonly Lazy<LoadTransformerFromBytesDelegate> LOAD_TRANSFORMER =
            new(() => Bind<LoadTransformerFromBytesDelegate>("LoadTransformerFromBytes"));

        private static readonly Lazy<EncodeTextDelegate> ENCODE_TEXT =
            new(() => Bind<EncodeTextDelegate>("EncodeText"));

        private static readonly Lazy<DecodeTokensDelegate> DECODE_TOKENS =
            new(() => Bind<DecodeTokensDelegate>("DecodeTokens"));

        private static readonly Lazy<GenerateTextDelegate> GENERATE_TEXT =
            new(() => Bind<GenerateTextDelegate>("GenerateText"));

        private static readonly Lazy<GenerateNextTokenDelegate> GENERATE_NEXT_TOKEN =
            new(() => Bind<GenerateNextTokenDelegate>("GenerateNextToken"));

        public static string DebugLibPath() => GetLibPath(true);

        // ---------------- Platform/path resolution ----------------
        private static string GetLibPath(bool resolveForAndroidLoad = false)
        {
            // Every library file lives under this Godot resource folder, in one subfolder per
            // platform.
            var baseRes = "res://welvet";

            // .NET arch
            var dotnetArch = RuntimeInformation.ProcessArchitecture.ToString().ToLower();
            // Maps the .NET architecture name to folder spelling, e.g. X64 becomes "x86_64" and
            // Arm64 stays "arm64"; below it only appears in the unsupported-OS message, since each
            // platform case names a fixed folder.
            var arch = dotnetArch switch {
                "x64" or "amd64" => "x86_64",
                "arm64" or "aarch64" => "arm64",
                _ => dotnetArch
            };

            var platform = DetectPlatform();
            string platformDir;
            string fileName;
            string resPath;
            string resolved;

            switch (platform)
            {
                case "windows":
                    platformDir = "windows_x86_64";
                    fileName = "libloom.dll";
                    resPath = System.IO.Path.Combine(baseRes, platformDir, fileName);
                    resolved = ProjectSettings.GlobalizePath(resPath);
                    break;
                case "macos":
                    platformDir = "macos_arm64";
                    fileName = "libloom.dylib";
                    resPath = System.IO.Path.Combine(baseRes, platformDir, fileName);
                    resolved = ProjectSettings.GlobalizePath(resPath);
                    break;
                case "linux":
                    platformDir = "linux_x86_64";
                    fileName = "libloom.so";
                    resPath = System.IO.Path.Combine(baseRes, platformDir, fileName);
                    resolved = ProjectSettings.GlobalizePath(resPath);
                    break;
                case "android":
                    platformDir = "android_arm64";
                    fileName = "libloom.so";
                    resPath = System.IO.Path.Combine(baseRes, platformDir, fileName);
                    if (!resolveForAndroidLoad)
                        return resPath;
                    // Copy from res:// → user:// for Android load
                    string userDest = "user://libloom.so";
                    using (var src = FileAccess.Open(resPath, FileAccess.ModeFlags.Read))
                    {
                        // FileAccess.Open signals failure with null, so a missing packaged library
                        // becomes a FileNotFoundException naming the resource.
                        if (src == null) throw new System.IO.FileNotFoundException("Resource not found: " + resPath);
                        using var dst = FileAccess.Open(userDest, FileAccess.ModeFlags.Write);
                        // Reads the full file length into one buffer. An empty read stops with
                        // InvalidOperationException instead of writing a zero-byte library that
                        // the load would then reject.
                        var data = src.GetBuffer((long)src.GetLength());
                        if (data.Length == 0) throw new System.InvalidOperationException("Source .so is empty—check build/bundle");
                        dst.StoreBuffer(data);
                        var absPath = ProjectSettings.GlobalizePath(userDest);
                        GD.Print($"[Loom] Copied {data.Length} bytes to {absPath}");
                        resolved = absPath;
                    }
                    break;

                case "ios":
                    platformDir = "ios_arm64";
                    fileName = "libloom.dylib";
                    resPath = System.IO.Path.Combine(baseRes, platformDir, fileName);
                    resolved = ProjectSettings.GlobalizePath(resPath);
                    break;

                default:
                    // Reached for "unknown" from DetectPlatform or for any name not matched above.
                    throw new PlatformNotSupportedException($"Unsupported OS: {platform} ({arch})");
            }

            _lastResolvedPath = resolved;
            return resolved;
        }

        /// <summary>
        /// Returns one of "android", "ios", "macos", "windows", "linux" or "unknown", trying
        /// Godot's OS name before the .NET runtime checks.
        /// </summary>
        private static string DetectPlatform()
        {
            // Prefer Godot OS name when available
            try
            {
                // Godot's OS name is lowercased and matched by substring, e.g. "macOS" matches
                // "mac". Any exception in this block is swallowed and the .NET checks below decide
                // instead.
                var n = OS.GetName().ToLower();
                if (n.Contains("android")) return "android";
                if (n.Contains("ios")) return "ios";
                if (n.Contains("mac")) return "macos";
                if (n.Contains("windows")) return "windows";
                if (n.Contains("linux")) return "linux";
            }
            catch { }

            // Fallback to .NET RID detection
            if (System.OperatingSystem.IsAndroid()) return "android";
            if (System.OperatingSystem.IsIOS()) return "ios";
            if (System.OperatingSystem.IsMacOS()) return "macos";
            if (System.OperatingSystem.IsWindows()) return "windows";
            if (System.OperatingSystem.IsLinux()) return "linux";
            // Only reached when neither source names a known OS; GetLibPath then throws
            // PlatformNotSupportedException.
            return "unknown";
        }

        /// <summary>
        /// Called from every Bind, so the first delegate use loads the library and later binds
        /// reuse _libHandle.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (_loaded) return;

            try 
            {
                string path = GetLibPath(resolveForAndroidLoad: true);
                GD.Print($"[Loom] Attempting NativeLibrary.Load: {path}");
                _libHandle = NativeLibrary.Load(path);
                GD.Print($"[Loom] NativeLibrary.Load SUCCESS - handle: {_libHandle}");
                // The flag flips only after Load returns, so a failed attempt leaves the next call
                // free to try again.
                _loaded = true;
            }
            catch (Exception ex)
            {
                GD.PrintErr($"[Loom] NativeLibrary.Load FAILED: {ex.GetType().Name}: {ex.Message}");
                // Clears the handle and rethrows, so the Lazy factory that called Bind fails too.
                _libHandle = IntPtr.Zero;
                throw;
            }
        }

        /// <summary>
        /// Loads the library if needed, looks up the export by its exact name and wraps the raw
        /// function pointer in a delegate of type T. T must match the native signature, since the
        /// marshaller relies entirely on the delegate's declaration.
        /// </summary>
        private static T Bind<T>(string name) where T : Delegate
        {
            EnsureLoaded();
            GD.Print($"[Loom] Binding symbol: {name}");
            if (!NativeLibrary.TryGetExport(_libHandle, name, out var ptr))
            {
                GD.PrintErr($"[Loom] TryGetExport FAILED for '{name}' - symbols missing?");
                // A missing export is reported as MissingMethodException, which the owning Lazy
                // then caches.
                throw new MissingMethodException($"Symbol not found: {name}");
            }
            GD.Print($"[Loom] Bind SUCCESS for {name} - ptr: {ptr}");
            return Marshal.GetDelegateForFunctionPointer<T>(ptr);
        }

        /// <summary>
        /// Converts a native UTF-8 reply to a managed string and returns the buffer to the library;
        /// a zero pointer gives "" and is never passed to FreeLoomString.
        /// </summary>
        private static string PtrToStringAndFree(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero) return "";
            try
            {
                // The managed copy is made before the finally block frees the buffer, so the
                // returned string does not depend on native memory.
                return Marshal.PtrToStringUTF8(ptr) ?? "";
            }
            finally
            {
                // Any exception from freeing, including a failure to bind FreeLoomString, is
                // swallowed so it cannot replace the result that was already read.
                try { FREE_LOOM_STRING.Value(ptr); } catch { }
            }
        }

        // ---------------- Public wrappers ----------------

        public static string CreateLoomNetwork(string jsonConfig)
        {
            // Returns the library's reply text unchanged; LoomModelBuilder checks it for a
            // top-level "error" property.
            var p = CREATE_LOOM_NETWORK.Value(jsonConfig);
            return PtrToStringAndFree(p);
        }

        public static string LoomForward(float[] inputs)
        {
            // A null inputs array throws NullReferenceException on Length before any native call.
            var p = LOOM_FORWARD.Value(inputs, inputs.Length);
            return PtrToStringAndFree(p);
        }

        public static string LoomTrain(string batchesJSON, string configJSON)
        {
            var p = LOOM_TRAIN.Value(batchesJSON, configJSON);
            return PtrToStringAndFree(p);
        }

        public static string LoomSaveModel(string modelID = "model")
        {
            try
            {
                // Logs the id, the returned pointer, the result length and any exception with its
                // stack trace, then rethrows so callers still see the failure.
                GD.Print($"[Loom] LoomSaveModel called with modelID: {modelID}");
                var p = LOOM_SAVE_MODEL.Value(modelID);
                GD.Print($"[Loom] LoomSaveModel returned pointer: {p}");
                var result = PtrToStringAndFree(p);
                GD.Print($"[Loom] LoomSaveModel result length: {result?.Length ?? 0}");
                return result;
            }
            catch (Exception ex)
            {
                GD.PrintErr($"[Loom] LoomSaveModel failed: {ex.GetType().Name}: {ex.Message}");
                GD.PrintErr($"[Loom] Stack: {ex.StackTrace}");
                throw;
            }
        }

        public static string LoomLoadModel(string jsonString, string modelID = "loaded_model")
        {
            var p = LOOM_LOAD_MODEL.Value(jsonString, modelID);
            return PtrToStringAndFree(p);
        }

        public static string LoomEvaluateNetwork(string inputsJSON, string expectedOutputsJSON)
        {
            var p = LOOM_EVALUATE_NETWORK.Value(inputsJSON, expectedOutputsJSON);
            return PtrToStringAndFree(p);
        }

        public static long LoomInitStepState(int inputSize)
        {
            // The handle returned here is the value that LoomSetInput, LoomStepForward,
            // LoomGetOutput, LoomStepBackward and LoomFreeStepState take back.
            return LOOM_INIT_STEP_STATE.Value(inputSize);
        }

        public static void LoomSetInput(long handle, float[] input)
        {
            // The length always comes from the array itself; a null input throws before any native
            // call.
            LOOM_SET_INPUT.Value(handle, input, input.Length);
        }

        public static long LoomStepForward(long handle)
        {
            return LOOM_STEP_FORWARD.Value(handle);
        }

        public static float[] LoomGetOutput(long handle)
        {
            var p = LOOM_GET_OUTPUT.Value(handle);
            var json = PtrToStringAndFree(p);
            
            // A zero pointer or empty reply gives an empty array instead of an exception.
            if (string.IsNullOrEmpty(json))
                return Array.Empty<float>();

            try
            {
                // Expects a JSON array of numbers, e.g. "[0.1,0.9]" gives {0.1f, 0.9f}. A
                // non-array root or a non-numeric element throws inside the try, is logged, and
                // yields an empty array.
                using var doc = JsonDocument.Parse(json);
                var array = doc.RootElement;
                
                float[] result = new float[array.GetArrayLength()];
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = array[i].GetSingle();
                }
                return result;
            }
            catch (Exception ex)
            {
                GD.PrintErr($"[Loom] Failed to parse LoomGetOutput JSON: {ex.Message}");
                return Array.Empty<float>();
            }
        }

        public static string LoomStepBackward(long handle, float[] gradients)
        {
            // Gradients use the same pointer-plus-length convention as LoomSetInput; a null array
            // throws before any native call.
            var p = LOOM_STEP_BACKWARD.Value(handle, gradients, gradients.Length);
            return PtrToStringAndFree(p);
        }

        public static void LoomApplyGradients(float learningRate)
        {
            LOOM_APPLY_GRADIENTS.Value(learningRate);
        }

        public static void LoomFreeStepState(long handle)
        {
            // Zero counts as no handle, so a default 0 makes no native call and does not even bind
            // the export.
            if (handle == 0) return;
            LOOM_FREE_STEP_STATE.Value(handle);
        }

        // ==========================================
        // Tokenizer & Transformer Bindings
        // ==========================================

        /// <summary>
        /// Loads a tokenizer from raw byte data.
        /// Uses (ptr, len) to preserve full bytes (not truncated at first \0).
        /// </summary>
        public static string LoadTokenizerFromBytes(byte[] data)
        {
            // Null or empty data is rejected before any allocation or library load.
            if (data == null || data.Length == 0)
                throw new ArgumentException("Tokenizer data cannot be null or empty");

            // Marshal byte array to unmanaged memory
            IntPtr dataPtr = Marshal.AllocHGlobal(data.Length);
            try
            {
                // The unmanaged copy exists only for this call and is freed in finally, so the
                // library receives a pointer that is valid only until it returns.
                Marshal.Copy(data, 0, dataPtr, data.Length);
                
                // Call with pointer and length to preserve full file
                IntPtr result = LOAD_TOKENIZER.Value(dataPtr, data.Length);
                return PtrToStringAndFree(result);
            }
            finally
            {
                Marshal.FreeHGlobal(dataPtr);
            }
        }

        /// <summary>
        /// Loads a transformer from raw byte data for config and weights.
        /// Uses (ptr, len) for both buffers - no JSON/Base64 bloat.
        /// </summary>
        public static string LoadTransformerFromBytes(byte[] configData, byte[] weightsData)
        {
            if (configData == null || configData.Length == 0)
                throw new ArgumentException("Config data cannot be null or empty");
            if (weightsData == null || weightsData.Length == 0)
                throw new ArgumentException("Weights data cannot be null or empty");

            // Marshal both byte arrays to unmanaged memory
            IntPtr configPtr = Marshal.AllocHGlobal(configData.Length);
            IntPtr weightsPtr = Marshal.AllocHGlobal(weightsData.Length);
            
            // Both buffers are freed in finally after the native call, whether it returns or
            // throws.
            try
            {
                Marshal.Copy(configData, 0, configPtr, configData.Length);
                Marshal.Copy(weightsData, 0, weightsPtr, weightsData.Length);
                
                // Call with pointers and lengths
                IntPtr result = LOAD_TRANSFORMER.Value(
                    configPtr, configData.Length, 
                    weightsPtr, weightsData.Length);
                return PtrToStringAndFree(result);
            }
            finally
            {
                Marshal.FreeHGlobal(configPtr);
                Marshal.FreeHGlobal(weightsPtr);
            }
        }

        /// <summary>
        /// Encodes text into token IDs using the loaded tokenizer.
        /// Returns: {"success": true, "ids": [123, 456, ...]} or {"success": false, "error": "..."}
        /// </summary>
        public static string EncodeText(string text, bool addSpecialTokens = false)
        {
            // Null or empty text returns this literal success reply without loading or calling the
            // library.
            if (string.IsNullOrEmpty(text))
            {
                return "{\"success\":true,\"ids\":[]}";
            }

            // Pass the string through a stable UTF-8 marshal.
            IntPtr textPtr = Marshal.StringToCoTaskMemUTF8(text);
            try
            {
                // StringToCoTaskMemUTF8 adds the null terminator the native side reads to find the
                // end of the text, and the buffer is released with the matching FreeCoTaskMem.
                IntPtr result = ENCODE_TEXT.Value(textPtr, addSpecialTokens);
                return PtrToStringAndFree(result);
            }
            finally
            {
                Marshal.FreeCoTaskMem(textPtr);
            }
        }

        /// <summary>
        /// Decodes token IDs back into text.
        /// Returns: {"success": true, "text": "..."} or {"success": false, "error": "..."}
        /// </summary>
        public static string DecodeTokens(string idsJSON, bool skipSpecialTokens = true)
        {
            // The id list is copied as a null-terminated ANSI string and released with
            // FreeHGlobal, the matching free for StringToHGlobalAnsi.
            IntPtr idsPtr = Marshal.StringToHGlobalAnsi(idsJSON);
            try
            {
                IntPtr result = DECODE_TOKENS.Value(idsPtr, skipSpecialTokens);
                return PtrToStringAndFree(result);
            }
            finally
            {
                Marshal.FreeHGlobal(idsPtr);
            }
        }

        /// <summary>
        /// Generates text from a prompt using the loaded transformer.
        /// Returns: {"success": true, "text": "..."} or {"success": false, "error": "..."}
        /// </summary>
        public static string GenerateText(string prompt, int maxTokens = 50, float temperature = 0.7f)
        {
            // Uses the same UTF-8 handling as EncodeText but has no empty-string shortcut, so an
            // empty prompt still reaches the library.
            IntPtr promptPtr = Marshal.StringToCoTaskMemUTF8(prompt);
            try
            {
                IntPtr result = GENERATE_TEXT.Value(promptPtr, maxTokens, temperature);
                return PtrToStringAndFree(result);
            }
            finally
            {
                Marshal.FreeCoTaskMem(promptPtr);
            }
        }

        /// <summary>
        /// Generates the next token from a sequence of token IDs.
        /// Returns: {"success": true, "token_id": 123, "generated_text": "word"} or {"success": false, "error": "..."}
        /// </summary>
        public static string GenerateNextToken(string idsJSON, float temperature = 0.7f)
        {
            // Same ANSI buffer handling and release as DecodeTokens, with temperature passed by
            // value.
            IntPtr idsPtr = Marshal.StringToHGlobalAnsi(idsJSON);
            try
            {
                IntPtr result = GENERATE_NEXT_TOKEN.Value(idsPtr, temperature);
                return PtrToStringAndFree(result);
            }
            finally
            {
                Marshal.FreeHGlobal(idsPtr);
            }
        }
    }
}
