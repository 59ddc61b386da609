/*
 * Builds a Godot 3D scene with a planet grid and lets it host or join a networked session, with
 * cube placements travelling as text over TCP. _Ready creates the cube sync server and planet
 * manager. With a "-headless" argument it copies command-line settings into Global and the menu's
 * text fields, then hosts as if the Host button were pressed. Hosting starts an ENet server, a
 * TcpPoolServer and the cube sync server's TCP listener. Joining opens an ENet client plus a
 * TcpClient, whose stream SendTcpMessage writes to. OnTcpMessage parses that same
 * "position;rotation" text into a cube, and _Process passes the local player's position to the
 * planet manager every frame.
 */
using Godot;
using System;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;
using System.Globalization;

public partial class Example : Node3D
{
	private ENetMultiplayerPeer _multiplayerPeer;
	private Control _menu;
	private CubeSyncServer _cubeSyncServer;
	private TcpPoolServer _tcpPoolServer; 
	/// <summary>
	/// Set only by OnJoinPressed, so on a host these stay null and SendTcpMessage writes nothing.
	/// </summary>
	private TcpClient _tcpClient; 
	private NetworkStream _tcpClientStream;
        		
	private PlanetManager _planetManager;

    private string versionNumber = "1.7.1"; // make sure to use a semantic versioning (major.minor.feature)

	public override void _Ready()
	{
		// Created before the headless check because both the -MonitorMode option and OnHostPressed
		// call into this instance.
		_cubeSyncServer = new CubeSyncServer();
		_cubeSyncServer.Name = "CubeSyncServer";
		AddChild(_cubeSyncServer);
		// Fetched before InitializeHeadless runs, since the port options write into this menu's
		// LineEdits.
		_menu = GetNode<Control>("CanvasLayer/CanvasLayer/Menu");

	    _planetManager = new PlanetManager();
        AddChild(_planetManager);

        _planetManager.GeneratePlanetGrid(30, 30, 30, 800f, 800f, Vector3.Zero);

        var cmdArgs = OS.GetCmdlineArgs();
		GD.Print("Command-line arguments: ", string.Join(" ", cmdArgs));

        // Needs an exact match, so a variant such as "-headless=1" does not start headless mode.
        if (Array.Exists(cmdArgs, arg => arg == "-headless"))
        {
        	InitializeHeadless();
        }
	}


	/// <summary>
	/// Convert.ToInt32 throws FormatException on empty or non-numeric port text. The menu is hidden
	/// before TcpClient.Connect, which blocks and throws SocketException if the connection fails,
	/// so in that case the menu stays hidden.
	/// </summary>
	private void OnJoinPressed()
	{
	    //create client
	    int UDPPort = Convert.ToInt32(_menu.GetNode<LineEdit>("Panel/UDPPort").Text);
		_multiplayerPeer = new ENetMultiplayerPeer();
		_multiplayerPeer.CreateClient(_menu.GetNode<LineEdit>("Ip").Text, UDPPort);
		// Once assigned, Godot's multiplayer API uses this peer, so GetUniqueId and IsServer
		// report this connection.
		Multiplayer.MultiplayerPeer = _multiplayerPeer;
		Global.UDPServerPort = UDPPort;
		GD.Print($"Client connected to server on port {UDPPort}");
		SetCanvasLayerVisibility(false);
		
	    //create TCP client:
	         int TCPport = Convert.ToInt32(_menu.GetNode<LineEdit>("Panel/TCPPort").Text);
	    _tcpClient = new TcpClient();
	    _tcpClient.Connect(_menu.GetNode<LineEdit>("Ip").Text, TCPport);
	    _tcpClientStream = _tcpClient.GetStream();
	    Global.TCPActionServerPort = TCPport;
	    GD.Print($"Connected to TCP server on port {TCPport}");
	}
	
	private void OnHostPressed()
	{
	    //UDP: Setup the server(for cubes)
	         int UDPPort = Convert.ToInt32(_menu.GetNode<LineEdit>("Panel/UDPPort").Text);
		_multiplayerPeer = new ENetMultiplayerPeer();
		// Accepts up to 32 ENet clients.
		_multiplayerPeer.CreateServer(UDPPort, maxClients:32);
		Multiplayer.MultiplayerPeer = _multiplayerPeer;
		Global.UDPServerPort = UDPPort;
		GD.Print($"Server started on port {UDPPort}");

		// Every new peer gets a character named by its id, on the server only.
		Multiplayer.PeerConnected += (id) => AddPlayerCharacter((int)id);
		SetCanvasLayerVisibility(false);
		// The host's own character, using the server's peer id.
		AddPlayerCharacter(Multiplayer.GetUniqueId());
		
	    //TCP: create the threadpool server 
	         int TCPport = Convert.ToInt32(_menu.GetNode<LineEdit>("Panel/TCPPort").Text);
		// Started before the cube position server, and both read their ports from separate
		// LineEdits.
		_tcpPoolServer = new TcpPoolServer(TCPport, this);
	    _tcpPoolServer.Start();
	    Global.TCPActionServerPort = TCPport;
	    
	    //TCP: Create the cube position server
	         int TCPWorkerPort = Convert.ToInt32(_menu.GetNode<LineEdit>("Panel/TCPWorkers").Text);
		Global.TCPServerPort = TCPWorkerPort;
		_cubeSyncServer.StartTcpServer(Global.TCPServerPort);  // Start TCP cube position server
	}

	private void AddPlayerCharacter(int id)
	{
		var playerCharacterScene = GD.Load<PackedScene>("res://player_character/player_character.tscn");
		var player = (PlayerCharacter)playerCharacterScene.Instantiate();
		// The node name is the peer id as text, which is how _Process later finds the local player
		// with GetNodeOrNull.
		player.Name = id.ToString();
		
		AddChild(player);
		
		// Authority lets only peer id control this character's synchronized state.
		player.SetMultiplayerAuthority(id);
		GD.Print($"Assigned multiplayer authority {id} to PlayerCharacter {player.Name}");
		
		if (Multiplayer.IsServer() && id == Multiplayer.GetUniqueId())
        {
            GD.Print($"[Server] Setting authority for itself: {id}");
            player.SetMultiplayerAuthority(id);
        }
        // Runs after AddChild, so the character is already in the scene tree when it receives the
        // cube sync server.
        player.Initialize(_cubeSyncServer);
	}
	
	
	/// <summary>
	/// Writes "position;rotation" using Vector3's text form, for example "(1, 2, 3);(0, 0, 0)",
	/// ended by a newline so the reader can tell messages apart however TCP joins them.
	/// </summary>
	public void SendTcpMessage(Vector3 position, Vector3 rotation)
    {
        // Ensure the TCP stream is initialized and the client is connected
        if (_tcpClientStream != null && _tcpClientStream.CanWrite)
        {
            // Convert the position and rotation into a message
            string msg = FormattableString.Invariant($"({position.X}, {position.Y}, {position.Z});({rotation.X}, {rotation.Y}, {rotation.Z})");  // The message format "position;rotation"
            
            // Convert the message into bytes to send it over TCP
            byte[] dataToSend = Encoding.UTF8.GetBytes(msg + "\n");

            // Send the message over the TCP stream
            _tcpClientStream.Write(dataToSend, 0, dataToSend.Length);

            // Optionally, print a message to confirm the send
            GD.Print("Sent TCP message: " + msg);
        }
    }
	
	public void OnTcpMessage(string msg)
	{
		GD.Print("OnTcpMessage called with: " + msg);

		// Splitting on ';' leaves the commas inside each vector intact, so "(1, 2, 3);(0, 0, 0)"
		// gives exactly two parts. Text with a second ';' takes the else branch.
		var parts = msg.Split(';');
		if (parts.Length == 2)
		{
			Vector3 position = ParseVector3(parts[0]);
			Vector3 rotation = ParseVector3(parts[1]);
			
			// This is the local peer's id, not the id of whoever sent the text, so every cube made
			// here carries this process's own id.
			long clientId = Multiplayer.GetUniqueId();

			// Debugging print
			GD.Print($"Parsed position: {position}, rotation: {rotation}");
			

			_cubeSyncServer.CreateCube(position, rotation, clientId);
		}
		else
		{
			GD.Print("Message format unexpected.");
		}
	}

	
    /// <summary>
    /// Accepts "(x, y, z)" or "x,y,z" and returns zero when the part count is not 3. float.Parse
    /// uses the invariant culture and throws on text that is not a number.
    /// </summary>
    private Vector3 ParseVector3(string s)
    {
        // A trailing newline from the sender is removed here, so "(1.5, 2, 3)\n" becomes "1.5, 2,
        // 3". The parts " 2" and " 3" still parse because float.Parse allows surrounding white
        // space by default.
        s = s.Replace("(", "").Replace(")", "").Trim();

        var parts = s.Split(',');
        // For example "1,2" has two parts and yields Vector3.Zero instead of an exception.
        if (parts.Length != 3)
            return Vector3.Zero;

        // Parse each part into a float
        float x = float.Parse(parts[0], CultureInfo.InvariantCulture);
        float y = float.Parse(parts[1], CultureInfo.InvariantCulture);
        float z = float.Parse(parts[2], CultureInfo.InvariantCulture);

        return new Vector3(x, y, z);
    }

	
	public override void _Process(double delta)
    {
        base._Process(delta);
        
		// Guards frames where the planet manager is not set.
		if (_planetManager == null)
		{
			return;
		}

        int localPlayerId = Multiplayer.GetUniqueId();
		// Returns null until AddPlayerCharacter has added a node named with this peer's id, so
		// planets are not updated before hosting or joining.
		PlayerCharacter localPlayer = GetNodeOrNull<PlayerCharacter>(localPlayerId.ToString());


        if (localPlayer != null)
        {
			// The planet manager is given a list with one entry, the local player's global
			// position.
			_planetManager.UpdatePlanets(new List<Vector3> { localPlayer.GlobalPosition });        }
    }
	
	
	private void ToggleCanvasLayer()
	{
		// The menu's parent must be a CanvasLayer; the "as" cast yields null otherwise and only an
		// error is printed.
		var canvasLayer = _menu.GetParent() as CanvasLayer;
		if (canvasLayer != null)
		{
			canvasLayer.Visible = !canvasLayer.Visible; // Toggle visibility
			GD.Print($"CanvasLayer visibility toggled: {canvasLayer.Visible}");
		}
		else
		{
			GD.PrintErr("CanvasLayer not found! Check scene structure.");
		}
	}
	
	private void SetCanvasLayerVisibility(bool isVisible)
	{
		// Called by both OnHostPressed and OnJoinPressed to hide the menu once networking starts.
		var canvasLayer = _menu.GetParent() as CanvasLayer;
		if (canvasLayer != null)
		{
			canvasLayer.Visible = isVisible; // Set visibility explicitly
			GD.Print($"CanvasLayer visibility set to: {isVisible}");
		}
		else
		{
			GD.PrintErr("CanvasLayer not found! Check scene structure.");
		}
	}
	
	private void InitializeHeadless()
    {
        GD.Print("Starting in headless mode...");

		// Shrinks the window to 1x1 and minimizes it, because a window still exists.
		DisplayServer.WindowSetMode(DisplayServer.WindowMode.Minimized);
        DisplayServer.WindowSetSize(new Vector2I(1, 1));

        var cmdArgs = OS.GetCmdlineArgs();
        // Arguments are read in order, so a repeated option overwrites the earlier value. A value
        // that fails TryParse leaves Global unchanged without any message. These float.TryParse
        // calls use the current culture, unlike ParseVector3.
        for (int i = 0; i < cmdArgs.Length; i++)
        {
			
			if (cmdArgs[i].StartsWith("-spawnRadius="))
            {
                if (float.TryParse(cmdArgs[i].Substring("-spawnRadius=".Length), out float spawnRadius))
                    Global.SpawnRadius = spawnRadius;
            }
            else if (cmdArgs[i].StartsWith("-despawnRadius="))
            {
                if (float.TryParse(cmdArgs[i].Substring("-despawnRadius=".Length), out float despawnRadius))
                    Global.DespawnRadius = despawnRadius;
            }
            else if (cmdArgs[i].StartsWith("-initRadius="))
            {
                if (float.TryParse(cmdArgs[i].Substring("-initRadius=".Length), out float initRadius))
                    Global.InitRadius = initRadius;
            }
            else if (cmdArgs[i].StartsWith("-deinitRadius="))
            {
                if (float.TryParse(cmdArgs[i].Substring("-deinitRadius=".Length), out float deinitRadius))
                    Global.DeinitRadius = deinitRadius;
            }
            else if (cmdArgs[i].StartsWith("-maxInitPlanets="))
            {
                if (int.TryParse(cmdArgs[i].Substring("-maxInitPlanets=".Length), out int maxInit))
                    Global.MaxInitPlanets = maxInit;
            }
			else if (cmdArgs[i].StartsWith("-limitPlanetsToCell="))
            {
                // For example "-limitPlanetsToCell=1,2,3" sets DesiredGridCell to (1, 2, 3). Any
                // other count or a non-integer part leaves LimitPlanetsToCell untouched.
                string values = cmdArgs[i].Substring("-limitPlanetsToCell=".Length);
                string[] parts = values.Split(',');

                if (parts.Length == 3 &&
                    int.TryParse(parts[0], out int x) &&
                    int.TryParse(parts[1], out int y) &&
                    int.TryParse(parts[2], out int z))
                {
                    Global.LimitPlanetsToCell = true;
                    Global.DesiredGridCell = new Vector3I(x, y, z);
                }
            }
            else if (cmdArgs[i].StartsWith("-MonitorMode"))
            {
				Global.MonitorMode = true;
				_cubeSyncServer.EnableResourceMonitoring();
                
            }
			else if (cmdArgs[i].StartsWith("-UDPPort="))
            {
                if (int.TryParse(cmdArgs[i].Substring("-UDPPort=".Length), out int portValue))
                {
                    // The port is also written into the LineEdit because OnHostPressed reads ports
                    // back from the menu text, not from Global. Without these options it uses
                    // whatever the scene's fields already hold.
                    _menu.GetNode<LineEdit>("Panel/UDPPort").Text = portValue.ToString();
                    Global.UDPServerPort = portValue;
                }
            }
            else if (cmdArgs[i].StartsWith("-TCPPort="))
            {
                if (int.TryParse(cmdArgs[i].Substring("-TCPPort=".Length), out int portValue))
                {
                    _menu.GetNode<LineEdit>("Panel/TCPPort").Text = portValue.ToString();
                    Global.TCPActionServerPort = portValue;
                }
            }
			else if (cmdArgs[i].StartsWith("-TCPWorkers="))
			{
				if (int.TryParse(cmdArgs[i].Substring("-TCPWorkers=".Length), out int portValue))
				{
					_menu.GetNode<LineEdit>("Panel/TCPWorkers").Text = portValue.ToString();
					Global.TCPServerPort = portValue;
				}
			}
        }

        // Hosting always follows, so a headless run never joins as a client.
        OnHostPressed();
    }

	/// <summary>
	/// Builds a sphere rigid body of radius 5 at height 200 above a 100 by 1 by 100 static ground
	/// at the origin. Both use collision layer and mask 1, so they collide with each other.
	/// </summary>
	private void SpawnSquishyBall()
    {
        // Create a RigidBody3D dynamically
        var squishyBall = new RigidBody3D
        {
            Name = "SquishyBall",
            Position = new Vector3(0, 200, 0),
			CollisionLayer = 0b1, // Layer 1
			CollisionMask = 0b1
        };
		
		AddChild(squishyBall);

        // Create and add a CollisionShape3D to the RigidBody3D
        var collisionShape = new CollisionShape3D
        {
            Shape = new SphereShape3D { Radius = 5 }
        };
        squishyBall.AddChild(collisionShape);

        // Create and add a MeshInstance3D to the RigidBody3D
        var meshInstance = new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = 5, Height = 10 }
        };
        squishyBall.AddChild(meshInstance);

        // Add physics properties
        var physicsMaterial = new PhysicsMaterial
        {
            Bounce = 0.8f,
            Friction = 0.2f
        };
        // A bounce of 0.8 keeps most of the speed at each impact, and the low friction lets the
        // ball slide.
        squishyBall.PhysicsMaterialOverride = physicsMaterial;

        // Adjust gravity scale and damping for a "squishy" effect
        squishyBall.GravityScale = 0.5f;
        squishyBall.LinearDamp = 0.3f;
        squishyBall.AngularDamp = 0.3f;

        // For squish_amount s the shader scales y by 1 - 2s and x and z by 1 + 1.5s. For example,
        // s = 0.2 gives y * 0.6 and x, z * 1.3, and s = 0.5 flattens y to zero.
        var squishyShader = new Shader
        {
            Code = @"
		shader_type spatial;
		render_mode cull_disabled;

		uniform float squish_amount = 0.0;

		void vertex() {
			VERTEX.y *= 1.0 - (squish_amount * 2.0);
			VERTEX.x *= 1.0 + (squish_amount * 1.5);
			VERTEX.z *= 1.0 + (squish_amount * 1.5);
		}
	"
        };

        var material = new ShaderMaterial
        {
            Shader = squishyShader
        };

        meshInstance.MaterialOverride = material;
		
		// Load the script containing the SquishyBallBounce class
		Script squishyBallScript = GD.Load<Script>("res://code/SquishyBall.cs");
		// Returning here leaves the ball in the tree without the script and never creates the
		// ground.
		if (squishyBallScript == null)
		{
			GD.PrintErr("Failed to load script at res://code/SquishyBall.cs!");
			return;
		}

		// Attach the SquishyBallBounce script to the RigidBody3D
		squishyBall.SetScript(squishyBallScript);
		
		// Create the StaticBody3D node
		var ground = new StaticBody3D
		{
			Position = new Vector3(0, 0, 0) // Position the StaticBody3D at the origin
		};

		// Create and add a CollisionShape3D to the StaticBody3D
		var collisionShapeGround = new CollisionShape3D
		{
			Shape = new BoxShape3D { 
				Size = new Vector3(100, 1, 100) // Set size of the ground
			}
		};
		ground.AddChild(collisionShapeGround);  // Add the collision shape to the StaticBody3D

		// Set collision layer and mask
		ground.CollisionLayer = 0b1; // Layer 1
		ground.CollisionMask = 0b1;  // Layer 1
		
		AddChild(ground);
	}
}
