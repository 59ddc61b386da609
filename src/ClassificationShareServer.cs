/*
 * Shares classification project folders over the local network. A UDP loop announces this device
 * every two seconds, and a TCP listener answers one-line text requests. StartSharing creates a
 * six-digit PIN, the listener and the broadcaster, then starts both loops on the thread pool under
 * one cancellation token. StopSharing cancels them and clears the PIN. Each accepted client gets
 * its own task, which either lists the shared projects or, given the right PIN, streams a ZIP
 * built from the project's files; failed PIN checks are counted across all clients.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// TCP Server to share AI classification projects over local network.
/// PIN is required to download projects.
/// </summary>
public partial class ClassificationShareServer : Node
{
	public const int TCP_PORT = 7842;
	public const int UDP_PORT = 7843;
	public const string MAGIC = "OBVAREX_SHARE";
	public const int MAX_PIN_ATTEMPTS = 5;
	
	private TcpListener? _tcpListener;
	private UdpClient? _udpBroadcaster;
	private CancellationTokenSource? _cts;
	private bool _isRunning = false;
	private string _pin = "";
	private int _failedPinAttempts = 0;
	private string _deviceName = "";
	
	public string Pin => _pin;
	public bool IsRunning => _isRunning;
	
	/// <summary>
	/// Replaced as a whole by StartSharing and UpdateProjects; the background tasks read whichever
	/// list is current when they run.
	/// </summary>
	private List<SharedProject> _sharedProjects = new();
	
	public class SharedProject
	{
		public string Name { get; set; }
		public string Path { get; set; }
		public int ClassCount { get; set; }
	}
	
	public event Action<string>? OnLog;
	
	public override void _Ready()
	{
		// Get device name
		_deviceName = OS.GetModelName();
		if (string.IsNullOrEmpty(_deviceName))
			_deviceName = System.Environment.MachineName;
	}
	
	public void StartSharing(List<SharedProject> projects)
	{
		if (_isRunning) return;
		
		_sharedProjects = projects;
		_pin = GeneratePin();
		_failedPinAttempts = 0;
		_cts = new CancellationTokenSource();
		
		try
		{
			_tcpListener = new TcpListener(IPAddress.Any, TCP_PORT);
			_tcpListener.Start();
			
			_udpBroadcaster = new UdpClient();
			_udpBroadcaster.EnableBroadcast = true;
			
			_isRunning = true;
			
			// Start async loops
			_ = Task.Run(() => AcceptClientsAsync(_cts.Token));
			_ = Task.Run(() => BroadcastPresenceAsync(_cts.Token));
			
			Log($"Sharing started on port {TCP_PORT}");
		}
		catch (Exception e)
		{
			Log($"Failed to start: {e.Message}");
			// Clears _isRunning and releases whatever was already created, so a later StartSharing
			// call is not blocked by the early return.
			StopSharing();
		}
	}
	
	public void StopSharing()
	{
		_isRunning = false;
		// Cancelling ends the broadcast delay; stopping the listener makes the pending accept
		// throw, so the accept loop exits on its next _isRunning check.
		_cts?.Cancel();
		
		try { _tcpListener?.Stop(); } catch {}
		try { _udpBroadcaster?.Close(); } catch {}
		
		_tcpListener = null;
		_udpBroadcaster = null;
		// With the PIN cleared, any DOWNLOAD request still arriving fails the PIN check.
		_pin = "";
		
		Log("Sharing stopped");
	}
	
	public void UpdateProjects(List<SharedProject> projects)
	{
		_sharedProjects = projects;
	}
	
	private string GeneratePin()
	{
		// The upper bound is exclusive, so PINs range from 100000 to 999998.
		return System.Security.Cryptography.RandomNumberGenerator.GetInt32(100000, 999999).ToString();
	}
	
	private async Task BroadcastPresenceAsync(CancellationToken ct)
	{
		// SHARE_BROADCAST_ADDRESS points the presence broadcast elsewhere (127.0.0.1 keeps it on this machine).
		var endpoint = new IPEndPoint(IPAddress.Parse(System.Environment.GetEnvironmentVariable("SHARE_BROADCAST_ADDRESS") ?? "255.255.255.255"), UDP_PORT);
		
		while (!ct.IsCancellationRequested && _isRunning)
		{
			try
			{
				// The datagram has the form MAGIC|deviceName|projectCount, for example
				// OBVAREX_SHARE|Tablet|3 for three shared projects.
				var msg = $"{MAGIC}|{_deviceName}|{_sharedProjects.Count}";
				var data = Encoding.UTF8.GetBytes(msg);
				await _udpBroadcaster!.SendAsync(data, data.Length, endpoint);
			}
			catch {}
			
			// This throws when cancelled, which ends the task; send errors above are swallowed so
			// the loop keeps announcing.
			await Task.Delay(2000, ct);
		}
	}
	
	private async Task AcceptClientsAsync(CancellationToken ct)
	{
		while (!ct.IsCancellationRequested && _isRunning)
		{
			try
			{
				var client = await _tcpListener!.AcceptTcpClientAsync();
				_ = Task.Run(() => HandleClientAsync(client, ct));
			}
			catch {}
		}
	}
	
	private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
	{
		try
		{
			using var stream = client.GetStream();
			using var reader = new StreamReader(stream, Encoding.UTF8);
			// AutoFlush pushes each text line onto the stream immediately, so the OK header
			// arrives before the raw ZIP bytes that are written straight to the stream below.
			using var writer = new StreamWriter(stream, Encoding.UTF8) { AutoFlush = true };
			
			var request = await reader.ReadLineAsync();
			if (string.IsNullOrEmpty(request)) return;
			
			Log($"Request: {request.Split('|')[0]}");
			
			// The reply is a PROJECTS|count line, followed by one name|classCount line for each
			// project.
			if (request.StartsWith("LIST"))
			{
				// Send project list
				var sb = new StringBuilder();
				sb.AppendLine($"PROJECTS|{_sharedProjects.Count}");
				foreach (var p in _sharedProjects)
				{
					sb.AppendLine($"{p.Name}|{p.ClassCount}");
				}
				await writer.WriteAsync(sb.ToString());
			}
			else if (request.StartsWith("DOWNLOAD|"))
			{
				// Format: DOWNLOAD|projectName|PIN
				var parts = request.Split('|');
				if (parts.Length < 3) return;
				
				var projectName = parts[1];
				var clientPin = parts[2];
				
				var pin = _pin;
				// Rejects the request once the counter has reached the limit, even if the PIN is
				// correct, and also rejects it after sharing has stopped, because the PIN is then
				// empty.
				if (Volatile.Read(ref _failedPinAttempts) >= MAX_PIN_ATTEMPTS || string.IsNullOrEmpty(pin) || clientPin != pin)
				{
					// The increment is atomic, so exactly one failing request sees the count reach
					// 5 and stops sharing; later failures only raise the count further.
					if (Interlocked.Increment(ref _failedPinAttempts) == MAX_PIN_ATTEMPTS)
					{
						Log("Too many invalid PIN attempts");
						StopSharing();
					}
					await writer.WriteLineAsync("ERROR|Invalid PIN");
					return;
				}
				
				// Find and zip the project
				var project = _sharedProjects.Find(p => p.Name == projectName);
				if (project == null)
				{
					await writer.WriteLineAsync("ERROR|Project not found");
					return;
				}
				
				var zipData = CreateProjectZip(project);
				// The client reads the byte length from this line to know how much binary data
				// follows.
				await writer.WriteLineAsync($"OK|{zipData.Length}");
				await stream.WriteAsync(zipData);
				
				Log($"Sent {projectName} ({zipData.Length} bytes)");
			}
		}
		catch (Exception ex)
		{
			Log($"Client error: {ex.Message}");
		}
		finally
		{
			client.Close();
		}
	}
	
	private byte[] CreateProjectZip(SharedProject project)
	{
		using var ms = new MemoryStream();
		// leaveOpen set to true keeps ms usable after the archive is disposed; the archive must be
		// disposed first so the ZIP directory is written before ToArray.
		using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
		{
			var basePath = ProjectSettings.GlobalizePath(project.Path);
			Log($"Creating ZIP from: {basePath}");
			
			// Add model.json
			var modelPath = Path.Combine(basePath, "model.json");
			// A missing file is only logged, so a ZIP may contain just meta.json.
			if (File.Exists(modelPath))
			{
				var entry = zip.CreateEntry("model.json");
				using var entryStream = entry.Open();
				using var fileStream = File.OpenRead(modelPath);
				fileStream.CopyTo(entryStream);
				Log($"  Added model.json ({new FileInfo(modelPath).Length} bytes)");
			}
			else
			{
				Log($"  WARNING: model.json not found at {modelPath}");
			}
			
			// Add classes.json
			var classesPath = Path.Combine(basePath, "classes.json");
			if (File.Exists(classesPath))
			{
				var entry = zip.CreateEntry("classes.json");
				using var entryStream = entry.Open();
				using var fileStream = File.OpenRead(classesPath);
				fileStream.CopyTo(entryStream);
				Log($"  Added classes.json ({new FileInfo(classesPath).Length} bytes)");
			}
			else
			{
				Log($"  WARNING: classes.json not found at {classesPath}");
			}
			
			// Add meta
			var metaEntry = zip.CreateEntry("meta.json");
			using (var metaStream = metaEntry.Open())
			using (var writer = new StreamWriter(metaStream))
			{
				writer.Write($"{{\"name\":\"{project.Name}\",\"version\":\"1.0\"}}");
			}
			Log($"  Added meta.json");
		}
		return ms.ToArray();
	}
	
	private void Log(string msg)
	{
		GD.Print($"[ShareServer] {msg}");
		// Also called from the background tasks, so handlers may run off Godot's main thread.
		OnLog?.Invoke(msg);
	}
	
	public override void _ExitTree()
	{
		// Stops the loops and releases the sockets when the node leaves the scene tree.
		StopSharing();
	}
}
