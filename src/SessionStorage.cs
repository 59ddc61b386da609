/*
 * Keeps one login session as AES-encrypted JSON in a per-platform storage directory, next to a
 * randomly generated 32-byte key file. The constructor picks that directory, creates it if needed,
 * and loads or creates the key. Every later call reuses that in-memory key. SaveSession serializes
 * the session, encrypts it with a fresh IV written in front of the ciphertext, and overwrites the
 * file. LoadSession reverses those steps and deletes the file once its stored expiry has passed.
 * HasValidSession simply calls LoadSession, so it can also delete an expired file.
 */
using Godot;
using System;
using System.IO;
using System.Text.Json;
using System.Security.Cryptography;

/// <summary>
/// Secure session management using encrypted storage.
/// </summary>
public class SessionStorage
{
    private const string SESSION_FILE = "session.enc";
    private const string KEY_FILE = ".key";
    private readonly string _storageDir;
    /// <summary>
    /// Set once by the constructor and read by both Encrypt and Decrypt. A session file can only be
    /// read back while the key it was written under is still the one loaded here.
    /// </summary>
    private byte[] _encryptionKey;

    public SessionStorage()
    {
        _storageDir = GetSecureStorageDirectory();
        EnsureDirectoryExists(_storageDir);
        // Must run after the directory exists, because the key file lives in that same directory
        // and is written there when absent.
        _encryptionKey = GetOrCreateEncryptionKey();
    }

    /// <summary>
    /// Save session with encrypted token storage.
    /// Uses AES encryption with device-specific key.
    /// </summary>
    public void SaveSession(string token, string username, DateTime? expiresAt = null, string refreshToken = null)
    {
        var sessionData = new SessionData
        {
            Token = token,
            Username = username,
            ExpiresAt = expiresAt ?? DateTime.UtcNow.AddDays(30),
            RefreshToken = refreshToken
        };

        var json = JsonSerializer.Serialize(sessionData);
        var encryptedData = Encrypt(json);
        
        var path = Path.Combine(_storageDir, SESSION_FILE);
        // Overwrites any earlier session, since there is only one session file.
        File.WriteAllBytes(path, encryptedData);
        
        GD.Print("[SessionStorage] Session saved securely to " + path);
    }

    /// <summary>
    /// Load and decrypt session. Returns null if no valid session exists.
    /// </summary>
    public SessionData LoadSession()
    {
        var path = Path.Combine(_storageDir, SESSION_FILE);
        if (!File.Exists(path))
        {
            GD.Print("[SessionStorage] No saved session found");
            return null;
        }

        // Any failure while reading, decrypting or parsing lands in the catch and is reported as
        // no session, leaving the file in place. One example is a file written under an earlier
        // key.
        try
        {
            var encryptedData = File.ReadAllBytes(path);
            var json = Decrypt(encryptedData);
            var session = JsonSerializer.Deserialize<SessionData>(json);
            
            // Deleting the expired file makes the next load take the not-found path instead of
            // decrypting again.
            if (session.ExpiresAt < DateTime.UtcNow)
            {
                GD.Print("[SessionStorage] Session expired, clearing");
                ClearSession();
                return null;
            }

            GD.Print("[SessionStorage] Session loaded for user: " + session.Username);
            return session;
        }
        catch (Exception ex)
        {
            GD.PrintErr("[SessionStorage] Failed to load session: " + ex.Message);
            return null;
        }
    }

    public void ClearSession()
    {
        var path = Path.Combine(_storageDir, SESSION_FILE);
        if (File.Exists(path))
        {
            File.Delete(path);
            GD.Print("[SessionStorage] Session cleared");
        }
    }

    /// <summary>
    /// Does a full read, decrypt and parse, and may delete an expired file, rather than just
    /// checking that the file exists.
    /// </summary>
    public bool HasValidSession()
    {
        return LoadSession() != null;
    }

    // === Platform-Specific Storage ===

    private string GetSecureStorageDirectory()
    {
        var os = OS.GetName();
        string baseDir;

        switch (os)
        {
            case "Windows":
                // Windows: AppData/Roaming/ObvaRex
                baseDir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "ObvaRex");
                break;
            case "Linux":
            case "FreeBSD":
            case "NetBSD":
            case "OpenBSD":
            case "BSD":
                // Linux/BSD: local application data folder
                baseDir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "obvarex");
                break;
            case "macOS":
            case "OSX":
                // macOS: application data folder
                baseDir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "ObvaRex");
                break;
            case "Android":
                // Android: app-private user data directory
                baseDir = ProjectSettings.GlobalizePath("user://");
                break;
            case "iOS":
                // iOS: App data directory
                baseDir = ProjectSettings.GlobalizePath("user://");
                break;
            default:
                // Fallback to Godot's user data path
                baseDir = ProjectSettings.GlobalizePath("user://");
                GD.PrintErr("[SessionStorage] Unknown OS '" + os + "', using fallback storage");
                break;
        }

        GD.Print("[SessionStorage] Using storage directory: " + baseDir);
        return baseDir;
    }

    private void EnsureDirectoryExists(string directory)
    {
        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    // === Encryption Key Management ===

    /// <summary>
    /// Gets or creates a device-specific encryption key,
    /// stored as a generated key in the app's storage directory.
    /// </summary>
    private byte[] GetOrCreateEncryptionKey()
    {
        var keyPath = Path.Combine(_storageDir, KEY_FILE);
        
        if (File.Exists(keyPath))
        {
            try
            {
                var existingKey = File.ReadAllBytes(keyPath);
                // A key of any other length, or one that cannot be read, falls through and is
                // replaced by a new key. After that, an existing session file no longer decrypts.
                if (existingKey.Length == 32) // AES-256 key
                {
                    return existingKey;
                }
            }
            catch (Exception ex)
            {
                GD.PrintErr("[SessionStorage] Failed to read key: " + ex.Message);
            }
        }

        // Generate new 256-bit AES key
        var newKey = new byte[32];
        using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
        {
            rng.GetBytes(newKey);
        }

        try
        {
            // If this write fails, the new key is still returned and used for this run. Sessions
            // saved now then cannot be decrypted after a restart, because the next run generates
            // another key.
            File.WriteAllBytes(keyPath, newKey);
            
            // Restrict access to the key file
            if (OS.GetName() == "Windows")
            {
                // On Windows, set hidden attribute
                File.SetAttributes(keyPath, FileAttributes.Hidden);
            }
            else if (OS.GetName() == "Linux" || OS.GetName() == "macOS" || OS.GetName() == "OSX")
            {
                // On Unix, make file readable only by owner (600)
                try
                {
                    // Runs the external chmod with arguments passed as a list, so the path needs
                    // no quoting, and waits for it to exit. This is tried only for the Linux and
                    // macOS names. Any failure to start it is swallowed, leaving the file's
                    // default permissions.
                    var startInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "chmod",
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    startInfo.ArgumentList.Add("600");
                    startInfo.ArgumentList.Add(keyPath);
                    var process = new System.Diagnostics.Process
                    {
                        StartInfo = startInfo
                    };
                    process.Start();
                    process.WaitForExit();
                }
                catch { /* Ignore permission errors */ }
            }
        }
        catch (Exception ex)
        {
            GD.PrintErr("[SessionStorage] Failed to save key: " + ex.Message);
        }

        return newKey;
    }

    // === Encryption/Decryption ===

    private byte[] Encrypt(string plainText)
    {
        using var aes = Aes.Create();
        aes.Key = _encryptionKey;
        aes.GenerateIV(); // Random IV for each encryption

        using var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
        using var ms = new MemoryStream();
        // Prepend IV to the encrypted data
        ms.Write(aes.IV, 0, aes.IV.Length);
        
        // Disposing the writer and crypto stream at the end of this block flushes the final padded
        // block into ms. Calling ToArray before that would drop the tail. The result is the IV
        // followed by the ciphertext.
        using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
        using (var sw = new StreamWriter(cs))
        {
            sw.Write(plainText);
        }
        
        return ms.ToArray();
    }

    private string Decrypt(byte[] cipherText)
    {
        using var aes = Aes.Create();
        aes.Key = _encryptionKey;
        
        // Extract IV from the beginning of the cipher text
        var iv = new byte[aes.IV.Length];
        // Reads as many leading bytes as the IV length Aes reports, 16 for its 128-bit block, and
        // decrypts the rest. Input shorter than that throws, which LoadSession catches and reports
        // as no session.
        Array.Copy(cipherText, 0, iv, 0, iv.Length);
        aes.IV = iv;

        using var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
        using var ms = new MemoryStream(cipherText, iv.Length, cipherText.Length - iv.Length);
        using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
        // The reader's default UTF-8 decoding matches the writer's default UTF-8 encoding in
        // Encrypt. A wrong key or damaged data usually surfaces here as a padding error when the
        // stream is read.
        using var sr = new StreamReader(cs);
        
        return sr.ReadToEnd();
    }

    // === Session Data Model ===

    public class SessionData
    {
        /// <summary>
        /// System.Text.Json is used with default options, so the stored JSON uses these property
        /// names exactly, and a missing ExpiresAt reads back as DateTime.MinValue, which counts as
        /// expired.
        /// </summary>
        public string Token { get; set; }
        public string Username { get; set; }
        public DateTime ExpiresAt { get; set; }
        public string RefreshToken { get; set; }
    }
}
