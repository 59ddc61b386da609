/*
 * Listens on a UDP port for peer announcements, keeps one entry per sender IP address, and asks
 * each newly seen sender over TCP for its list of shared projects. A download opens its own TCP
 * connection, sends one request line with the project name and pin, reads a text header, then
 * reads exactly the announced number of bytes as a zip archive. ExtractProject unpacks that
 * archive into a new, uniquely named folder under a base path. Background tasks pass results back
 * through CallDeferred, so OnServersUpdated and OnDownloadProgress fire on the main thread, while
 * OnLog fires on whichever thread logs.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Discovers and downloads shared classification models from other Obvarex instances.
/// </summary>
public partial class ClassificationShareClient : Node
{
    /// <summary>
    /// The TCP port serves both the project list query and downloads; the UDP port only receives
    /// announcements.
    /// </summary>
    public const int TCP_PORT = 7842;
    public const int UDP_PORT = 7843;
    /// <summary>
    /// Announcements are pipe-separated: this marker, device name, project count; datagrams whose
    /// first field differs are ignored.
    /// </summary>
    public const string MAGIC = "OBVAREX_SHARE";

    public class DiscoveredServer
    {
        public string DeviceName { get; set; }
        public IPAddress Address { get; set; }
        public int ProjectCount { get; set; }
        public DateTime LastSeen { get; set; }
        public List<RemoteProject> Projects { get; set; } = new();
    }

    public class RemoteProject
    {
        public string Name { get; set; }
        public int ClassCount { get; set; }
    }

    private bool _isScanning = false;
    private UdpClient _udpListener;
    private CancellationTokenSource _cts;
    /// <summary>
    /// Keyed by sender IP as text, so repeated announcements from one host update a single entry;
    /// entries are never removed, only filtered by age in GetDiscoveredServers.
    /// </summary>
    private Dictionary<string, DiscoveredServer> _discoveredServers = new();

    public event Action<List<DiscoveredServer>> OnServersUpdated;
    public event Action<float> OnDownloadProgress;
    public event Action<string> OnLog;

    public bool IsScanning => _isScanning;

    /// <summary>
    /// Start scanning for shared classification models on the network.
    /// </summary>
    public void StartScanning()
    {
        // Returning early keeps a second call from binding the UDP port twice.
        if (_isScanning) return;

        _cts = new CancellationTokenSource();
        _discoveredServers.Clear();

        try
        {
            // Binding the fixed port throws if it is already in use; the catch then logs and
            // leaves _isScanning false, so StartScanning can be called again.
            _udpListener = new UdpClient(UDP_PORT);
            _isScanning = true;

            _ = Task.Run(() => ListenForBroadcastsAsync(_cts.Token));
            
            Log("Scanning for shared models...");
        }
        catch (Exception ex)
        {
            Log($"Failed to start scanning: {ex.Message}");
        }
    }

    /// <summary>
    /// Stop scanning.
    /// </summary>
    public void StopScanning()
    {
        // Closing the socket is what ends the pending ReceiveAsync, which takes no token; it
        // throws, the loop's catch swallows it, and the cleared flag then stops the loop.
        _isScanning = false;
        _cts?.Cancel();
        try { _udpListener?.Close(); } catch { }
        _udpListener = null;
        Log("Scanning stopped");
    }

    /// <summary>
    /// Get currently discovered servers that were seen recently.
    /// </summary>
    public List<DiscoveredServer> GetDiscoveredServers()
    {
        // Example: a server last seen 12 seconds ago is left out and one seen 9.5 seconds ago is
        // kept; a left-out entry returns once it announces again.
        var now = DateTime.Now;
        var servers = new List<DiscoveredServer>();

        foreach (var kvp in _discoveredServers)
        {
            var server = kvp.Value;
            // Skip stale servers (not seen in 10 seconds)
            if ((now - server.LastSeen).TotalSeconds < 10)
            {
                servers.Add(server);
            }
        }

        return servers;
    }

    private async Task ListenForBroadcastsAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _isScanning)
        {
            try
            {
                var result = await _udpListener.ReceiveAsync();
                var message = Encoding.UTF8.GetString(result.Buffer);

                var parts = message.Split('|');
                if (parts.Length >= 3 && parts[0] == MAGIC)
                {
                    var deviceName = parts[1];
                    // A non-numeric count throws here, and the empty catch drops that datagram and
                    // keeps listening.
                    int projectCount = int.Parse(parts[2]);
                    var key = result.RemoteEndPoint.Address.ToString();

                    // Only the first announcement from an address starts a project list fetch;
                    // later ones refresh LastSeen and the count but not the list.
                    if (!_discoveredServers.ContainsKey(key))
                    {
                        _discoveredServers[key] = new DiscoveredServer
                        {
                            DeviceName = deviceName,
                            Address = result.RemoteEndPoint.Address,
                            ProjectCount = projectCount
                        };

                        _ = Task.Run(() => FetchProjectListAsync(_discoveredServers[key]));
                    }

                    // Set after creation too, so a new entry has a timestamp before the
                    // notification filters by age.
                    _discoveredServers[key].LastSeen = DateTime.Now;
                    _discoveredServers[key].ProjectCount = projectCount;

                    // Deferred so subscribers run on the main thread during idle time rather than
                    // on this pool thread.
                    CallDeferred(nameof(NotifyServersUpdated));
                }
            }
            catch { }
        }
    }

    private void NotifyServersUpdated()
    {
        OnServersUpdated?.Invoke(GetDiscoveredServers());
    }

    private async Task FetchProjectListAsync(DiscoveredServer server)
    {
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(server.Address, TCP_PORT);
            using var stream = client.GetStream();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            using var writer = new StreamWriter(stream, Encoding.UTF8) { AutoFlush = true };

            // Protocol: a "LIST" line, answered by a header "PROJECTS|n" and then n lines of
            // "name|classCount".
            await writer.WriteLineAsync("LIST");
            var header = await reader.ReadLineAsync();

            if (header?.StartsWith("PROJECTS|") == true)
            {
                var count = int.Parse(header.Split('|')[1]);
                // Cleared before refilling; a header without the PROJECTS| prefix leaves the list
                // as it was and sends no notification.
                server.Projects.Clear();

                for (int i = 0; i < count; i++)
                {
                    var line = await reader.ReadLineAsync();
                    // If the connection closes early, ReadLineAsync yields null and the line is
                    // skipped, so fewer than count projects may be added.
                    if (line != null)
                    {
                        var parts = line.Split('|');
                        server.Projects.Add(new RemoteProject
                        {
                            Name = parts[0],
                            ClassCount = parts.Length > 1 ? int.Parse(parts[1]) : 0
                        });
                    }
                }

                CallDeferred(nameof(NotifyServersUpdated));
            }
        }
        catch (Exception ex)
        {
            Log($"Failed to fetch project list: {ex.Message}");
        }
    }

    /// <summary>
    /// Download a shared project.
    /// </summary>
    public async Task<byte[]> DownloadProjectAsync(IPAddress serverAddress, string projectName, string pin)
    {
        try
        {
            Log($"Connecting to {serverAddress}...");
            using var client = new TcpClient();
            
            // Set timeouts for large downloads
            client.ReceiveTimeout = 30000;
            client.SendTimeout = 10000;
            
            await client.ConnectAsync(serverAddress, TCP_PORT);
            
            var stream = client.GetStream();

            // Send DOWNLOAD request
            string request = $"DOWNLOAD|{projectName}|{pin}\n";
            byte[] requestBytes = Encoding.UTF8.GetBytes(request);
            await stream.WriteAsync(requestBytes, 0, requestBytes.Length);
            await stream.FlushAsync();

            // Read the response header (OK|size)
            var lineBytes = new List<byte>();
            int b;
            // Reads one byte at a time up to the newline so no payload bytes after the header are
            // consumed; carriage returns are dropped, and these synchronous reads are bounded by
            // ReceiveTimeout.
            while ((b = stream.ReadByte()) != -1 && b != '\n')
            {
                if (b != '\r') lineBytes.Add((byte)b);
            }
            var response = Encoding.UTF8.GetString(lineBytes.ToArray());

            // An empty response means the stream ended before any header byte arrived.
            if (string.IsNullOrEmpty(response))
            {
                Log("No response from server");
                return null;
            }

            if (response.StartsWith("ERROR|"))
            {
                Log($"Server error: {response.Split('|')[1]}");
                return null;
            }

            if (response.StartsWith("OK|"))
            {
                // Example: header "OK|20000" gives size 20000; reads ask for at most 8192, 8192
                // and then 3616 bytes, reporting progress near 0.41, 0.82 and 1.0.
                var size = int.Parse(response.Split('|')[1]);
                if (size < 0)
                {
                    Log($"Invalid download size: {size}");
                    return null;
                }
                Log($"Downloading {size} bytes...");

                // Read the file data, growing the buffer as bytes arrive
                using var data = new MemoryStream();
                var buffer = new byte[8192];
                int received = 0;
                
                while (received < size)
                {
                    int toRead = Math.Min(buffer.Length, size - received);
                    int chunk = await stream.ReadAsync(buffer, 0, toRead);
                    
                    // A zero-byte read gets one retry after 50 ms; a second zero ends the loop and
                    // the shortfall check below returns null.
                    if (chunk == 0)
                    {
                        // If stream hits 0 but we have more to read, maybe it's a timeout or temp stall
                        await Task.Delay(50);
                        chunk = await stream.ReadAsync(buffer, 0, toRead);
                        if (chunk == 0) {
                            break;
                        }
                    }

                    data.Write(buffer, 0, chunk);
                    received += chunk;
                    float progress = (float)received / size;
                    CallDeferred(nameof(NotifyProgress), progress);
                }

                Log($"Downloaded {received}/{size} bytes");
                
                if (received < size)
                {
                    Log("Incomplete download!");
                    return null;
                }

                return data.ToArray();
            }
            
            // A header that is neither OK nor ERROR returns null without a log line.
            return null;
        }
        catch (Exception ex)
        {
            Log($"Download failed: {ex.Message}");
            return null;
        }
    }

    private void NotifyProgress(float progress)
    {
        OnDownloadProgress?.Invoke(progress);
    }

    /// <summary>
    /// Extract downloaded project to local directory.
    /// </summary>
    public string ExtractProject(byte[] zipData, string projectsBasePath)
    {
        try
        {
            using var ms = new MemoryStream(zipData);
            // Data that is not a zip archive makes this throw, and the catch returns null.
            using var archive = new ZipArchive(ms, ZipArchiveMode.Read);

            // First, read the original project name from meta.json
            var projectName = "unknown";
            var metaEntry = archive.GetEntry("meta.json");
            if (metaEntry != null)
            {
                using var reader = new StreamReader(metaEntry.Open());
                var json = reader.ReadToEnd();
                
                // Simple JSON parsing for "name" field
                var nameStart = json.IndexOf("\"name\":\"");
                if (nameStart >= 0)
                {
                    nameStart += 8;
                    var nameEnd = json.IndexOf("\"", nameStart);
                    // GetFileName keeps only the last path component, e.g. "a/b" becomes "b", so
                    // the folder stays directly under the base path.
                    projectName = Path.GetFileName(json.Substring(nameStart, nameEnd - nameStart));
                }
            }

            // Ensure unique name
            var baseName = projectName ?? "";
            var safeName = baseName;
            var extractPath = Path.Combine(ProjectSettings.GlobalizePath(projectsBasePath), safeName);
            int counter = 1;

            // Example: if "Birds" and "Birds_1" exist, the loop tries Birds_1, then Birds_2, and
            // uses Birds_2.
            while (Directory.Exists(extractPath))
            {
                safeName = $"{baseName}_{counter}";
                extractPath = Path.Combine(ProjectSettings.GlobalizePath(projectsBasePath), safeName);
                counter++;
            }

            Directory.CreateDirectory(extractPath);
            Log($"Extracting to: {extractPath}");

            foreach (var entry in archive.Entries)
            {
                Log($"  ZIP entry: {entry.Name} ({entry.Length} bytes)");
                if (entry.Name == "meta.json")
                    continue; // Regenerated on next save

                // Only entry.Name, the last path component, is used, so folders inside the archive
                // are flattened and same-named files overwrite one another.
                var filePath = Path.Combine(extractPath, entry.Name);
                entry.ExtractToFile(filePath, overwrite: true);
                Log($"  Extracted: {entry.Name}");
            }

            Log($"Extracted to {safeName}");
            // Returns the folder name, not the full path, so callers rebuild the location from
            // projectsBasePath.
            return safeName;
        }
        catch (Exception ex)
        {
            Log($"Extract failed: {ex.Message}");
            return null;
        }
    }

    private void Log(string msg)
    {
        GD.Print($"[ShareClient] {msg}");
        OnLog?.Invoke(msg);
    }

    public override void _ExitTree()
    {
        // Stops scanning when the node leaves the tree so the UDP port is released and the
        // listener loop ends.
        StopScanning();
    }
}
