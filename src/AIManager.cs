/*
 * Spawns AI-driven Player bodies as children of this node, lays them out around the human player,
 * and steers them at a fixed tick from each agent's LoomTrainer network. Setters supply the
 * player, planet, planet manager and home, and spawning needs at least a valid player. _aiCubes is
 * the shared list that every operation walks, and each pass skips entries the engine has already
 * freed. Training starts on every agent and counts their OnTrainingCompleted callbacks. Progress
 * goes out through OnStatusUpdated. Input from a remote player pauses network steering for that
 * agent for a short hold time.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class AIManager : Node3D
{
	/// <summary>
	/// The human player is the centre of both spawn layouts, the target the networks steer toward,
	/// and the first body sent to checkpoints.
	/// </summary>
	private Player _player;
	private Planet _currentPlanet;
	/// <summary>
	/// This can hold a value with no valid _currentPlanet when the grid fallback supplied it;
	/// FindNearestPlanetCenter treats Vector3.Zero here as no stored centre.
	/// </summary>
	private Vector3 _currentPlanetCenter;
	private bool _isViewerMode = false;
	private PlanetManager _planetManager;
	private Home _home;
	
	/// <summary>
	/// CreateAIAgent fills this list and ClearAI or ClearExistingCubes empties it; AICubes exposes
	/// the same list object.
	/// </summary>
	private List<RigidBody3D> _aiCubes = new List<RigidBody3D>();
	/// <summary>
	/// This is the number created by the next SpawnAI, set through TargetAICount, and it differs
	/// from ActiveAICount.
	/// </summary>
	private int _numAICubes = 1;
	/// <summary>
	/// Counts agents whose training has not yet reported completion.
	/// </summary>
	private int _trainingAgentsCount = 0;

	private const int AI_ACTIONS_PER_SECOND = 20;
	/// <summary>
	/// With 20 actions per second the interval is 0.05 seconds.
	/// </summary>
	private const float AI_TICK_INTERVAL = 1.0f / AI_ACTIONS_PER_SECOND;

	public override void _Ready()
	{
	}

	public void SetPlayer(Player player)
	{
		_player = player;
	}

	public void SetPlanetData(Planet planet, Vector3 center)
	{
		_currentPlanet = planet;
		_currentPlanetCenter = center;
	}

	public void SetPlanetManager(PlanetManager manager)
	{
		_planetManager = manager;
	}

	public void SetHome(Home home)
	{
		_home = home;
	}

	/// <summary>
	/// The flag also picks the layout used by the next SpawnAI, and it is forwarded to every live
	/// agent.
	/// </summary>
	public void SetViewerMode(bool isViewer)
	{
		_isViewerMode = isViewer;
		foreach (var cube in _aiCubes)
		{
			if (cube is Player aiPlayer && GodotObject.IsInstanceValid(aiPlayer))
			{
				aiPlayer.SetViewerMode(isViewer);
				// Reset rotation and velocities when entering viewer mode
				if (isViewer)
				{
					aiPlayer.GlobalRotation = Vector3.Zero;
					aiPlayer.LinearVelocity = Vector3.Zero;
					aiPlayer.AngularVelocity = Vector3.Zero;
				}
			}
		}
	}

	public void StartAI()
	{
		// UpdatePhysics skips sleeping agents, so StopAI also halts network steering until StartAI
		// wakes them.
		foreach (var cube in _aiCubes) if (GodotObject.IsInstanceValid(cube)) cube.Sleeping = false;
	}

	public void StopAI()
	{
		foreach (var cube in _aiCubes) if (GodotObject.IsInstanceValid(cube)) cube.Sleeping = true;
	}

	public void ResetTrainerState()
	{
		// Agents without a LoomTrainer child are skipped by Trainers().
		foreach (var trainer in Trainers()) trainer.ResetState();
	}

	public void ResetInferenceStates()
	{
		foreach (var trainer in Trainers()) trainer.ResetInferenceStates();
	}

	/// <summary>Each agent's trainer is the LoomTrainer child its Player made in SetupAI.</summary>
	private IEnumerable<LoomTrainer> Trainers()
	{
		// Freed bodies and bodies that have no child named LoomTrainer yield nothing.
		foreach (var cube in _aiCubes)
			if (GodotObject.IsInstanceValid(cube) && cube.GetNodeOrNull<LoomTrainer>("LoomTrainer") is LoomTrainer trainer)
				yield return trainer;
	}

	public void TrainSynthetic()
	{
		if (_aiCubes.Count == 0)
		{
			NotifyStatus("Status: No AI agents to train");
			return;
		}

		GD.Print($"[AIManager] 🎓 Triggering training for {_aiCubes.Count} AI agents...");
		_trainingAgentsCount = 0;

		int active = 0;
		foreach (var cube in _aiCubes)
		{
			if (cube is Player aiPlayer && GodotObject.IsInstanceValid(aiPlayer))
			{
				// Subscribe to training completion
				aiPlayer.OnTrainingCompleted -= OnAgentTrainingFinished; // Unsubscribe first to avoid double subscriptions
				aiPlayer.OnTrainingCompleted += OnAgentTrainingFinished;

				aiPlayer.Train(-1);
				active++;
			}
		}

		// Only agents that actually started are counted, so the handler reaches zero after that
		// many callbacks.
		_trainingAgentsCount = active;
		NotifyStatus($"Status: Training started for {active} agents...");
	}

	private void OnAgentTrainingFinished()
	{
		// With 3 agents the status goes "2 remaining", then "1 remaining", then complete; the
		// clamp keeps extra callbacks from pushing the count negative.
		_trainingAgentsCount--;
		if (_trainingAgentsCount <= 0)
		{
			_trainingAgentsCount = 0;
			NotifyStatus("Status: Training complete for all agents");
			GD.Print("[AIManager] ✅ Training complete for all agents");
		}
		else
		{
			NotifyStatus($"Status: Training... ({_trainingAgentsCount} remaining)");
		}
	}

	public void SaveModel()
	{
		// The agents share the library's one network, so one save keeps it.
		Trainers().FirstOrDefault()?.SaveModel();
	}

	/// <summary>
	/// Unlike ClearExistingCubes, this reports status and returns early when the list is already
	/// empty.
	/// </summary>
	public void ClearAI()
	{
		if (_aiCubes.Count == 0)
		{
			NotifyStatus("Status: No AI agents to clear");
			return;
		}

		GD.Print($"[AIManager] Clearing {_aiCubes.Count} AI cubes");

		foreach (var cube in _aiCubes)
		{
			if (GodotObject.IsInstanceValid(cube)) cube.QueueFree();
		}
		
		_aiCubes.Clear();
		NotifyStatus("Status: All AI agents cleared");
	}

	public void SpawnAI()
	{
		if (_isViewerMode)
		{
			SpawnViewerAICubes();
		}
		else
		{
			SpawnNormalAICubes();
		}
	}

	/// <summary>
	/// If the planet is missing, the centre is recovered first from the planet manager's nearest
	/// active planet, then from the planet grid; if both fail, spawning stops.
	/// </summary>
	private void SpawnNormalAICubes()
	{
		// Try to refresh planet reference if it's invalid
		if (_currentPlanet == null || !GodotObject.IsInstanceValid(_currentPlanet))
		{
			// Try to find the nearest active planet from PlanetManager
			if (_planetManager != null && _player != null && GodotObject.IsInstanceValid(_player))
			{
				var nearestPlanet = _planetManager.GetNearestActivePlanet(_player.GlobalPosition);
				if (nearestPlanet != null)
				{
					_currentPlanet = nearestPlanet;
					_currentPlanetCenter = nearestPlanet.GetPlanetCenter();
					GD.Print($"[AIManager] Recovered planet reference: {_currentPlanet.Name}");
				}
			}
			
			// If still invalid, try using grid-based planet center
			if (_currentPlanet == null || !GodotObject.IsInstanceValid(_currentPlanet))
			{
				// Last resort: find nearest planet center from Global.PlanetsGrid
				if (_player != null && GodotObject.IsInstanceValid(_player))
				{
					var gridCenter = FindNearestPlanetCenter(_player.GlobalPosition, Vector3.Zero);
					// Vector3.Zero is the not-found result of FindNearestPlanetCenter.
					if (gridCenter != Vector3.Zero)
					{
						_currentPlanetCenter = gridCenter;
						GD.Print($"[AIManager] Using grid-based planet center (Planet object not found)");
					}
					else
					{
						GD.PrintErr($"[AIManager] Cannot spawn AI cubes: no planet center found");
						return;
					}
				}
				else
				{
					GD.PrintErr($"[AIManager] Cannot spawn AI cubes: no player available");
					return;
				}
			}
		}
		
		// A still-valid planet reference skips the earlier player checks, so the player is checked
		// again here.
		if (_player == null || !GodotObject.IsInstanceValid(_player))
		{
			GD.PrintErr($"[AIManager] Cannot spawn AI cubes: no player available");
			return;
		}

		GD.Print($"[AIManager] Spawning {_numAICubes} AI cubes around player...");

		// Respawning replaces the existing agents rather than adding to them.
		ClearExistingCubes();

		var playerPosition = _player.GlobalPosition;
		var planetCenter = _currentPlanetCenter;
		
		// Offsets lie in the plane tangent to the planet at the player; if the radial direction is
		// parallel to Forward the cross product is near zero, so Right is used instead.
		var directionFromCenter = (playerPosition - planetCenter).Normalized();
		var tangent = directionFromCenter.Cross(Vector3.Forward).Normalized();
		if (tangent.LengthSquared() < 0.001f)
			tangent = directionFromCenter.Cross(Vector3.Right).Normalized();
		
		var bitangent = directionFromCenter.Cross(tangent).Normalized();
		
		var displayRadius = 15.0f; // Keep AIs relatively close to the player
		
		for (int i = 0; i < _numAICubes; i++)
		{
			// With 4 agents the angles are 0, π/2, π and 3π/2, which puts agents 15 units out
			// along +tangent, +bitangent, -tangent and -bitangent.
			var angle = (float)i / _numAICubes * Mathf.Pi * 2.0f;
			var offset = (tangent * Mathf.Cos(angle) + bitangent * Mathf.Sin(angle)) * displayRadius;
			var position = playerPosition + offset;
			
			CreateAIAgent(i, position, _player.Basis);
		}

		GD.Print($"[AIManager] ✅ Spawned {_aiCubes.Count} AI agents in circle around player");
		NotifyStatus($"Status: {_aiCubes.Count} AI agents active");
	}

	private void SpawnViewerAICubes()
	{
		if (_player == null || !GodotObject.IsInstanceValid(_player))
		{
			GD.PrintErr($"[AIManager] Cannot spawn AI cubes in viewer mode: no player available");
			return;
		}

		GD.Print($"[AIManager] Spawning {_numAICubes} AI cubes for viewer mode...");

		ClearExistingCubes();

		// Viewer mode uses the local Position and a flat XZ layout with identity orientation.
		var playerPosition = _player.Position;
		
		for (int i = 0; i < _numAICubes; i++)
		{
			// i=0 gives distance 3 at angle 0, that is (3,0,0); i=1 gives distance 3.5 at 2
			// radians, about (-1.46,0,3.18), so agents spiral outward.
			var distance = 3.0f + i * 0.5f;
			var offset = new Vector3(
				Mathf.Cos(i * 2.0f) * distance,
				0,
				Mathf.Sin(i * 2.0f) * distance
			);
			var position = playerPosition + offset;
			
			CreateAIAgent(i, position, Basis.Identity);
		}

		GD.Print($"[AIManager] ✅ Spawned {_aiCubes.Count} AI agents in viewer mode");
		NotifyStatus($"Status: {_aiCubes.Count} AI agents active");
	}

	/// <summary>
	/// PlayerIndex is index+1, so agent 0 gets index 1 and its colour comes from that index.
	/// </summary>
	private void CreateAIAgent(int index, Vector3 position, Basis basis)
	{
		var aiCube = new Player();
		aiCube.Name = $"AICube_{index}";
		aiCube.Position = position;
		aiCube.Basis = basis;
		aiCube.PlayerIndex = index + 1; // Index 0 is human player, AI starts from 1
		aiCube.SetBodyColor(aiCube.GetPlayerColor()); // Visualizes the player color
		aiCube.AddToGroup("lasso_target");
		
		// Ensure AI cubes can be lassoed by adding them to the lasso_target group
		aiCube.AddToGroup("lasso_target");
		
		// The agent enters the tree before its DestructibleObject child and before the Setup and
		// SetupAI calls, and SetupAI is where its LoomTrainer comes from.
		AddChild(aiCube);
		
		// Add destructible object component
		var destructibleObject = new DestructibleObject();
		destructibleObject.Name = "DestructibleObject";
		aiCube.AddChild(destructibleObject);
		
		// Setup physics and visuals (normal mode)
		aiCube.Setup(_planetManager, null, null, null);
		
		aiCube.SetupAI();
		
		_aiCubes.Add(aiCube);
	}

	private void ClearExistingCubes()
	{
		foreach (var cube in _aiCubes)
		{
			if (GodotObject.IsInstanceValid(cube)) cube.QueueFree();
		}
		_aiCubes.Clear();
	}

	/// <summary>
	/// Drives every agent that no remote player possesses from its trained network, AI_ACTIONS_PER_SECOND
	/// times a second: the network picks a direction toward the player and MovementTraining applies it.
	/// </summary>
	public void UpdatePhysics(double delta, Vector3 playerPlanetCenter = default)
	{
		_aiTickTime += (float)delta;
		// The accumulator resets to zero instead of carrying the remainder, so with 0.02-second
		// frames a tick fires every third frame, every 0.06 seconds.
		if (_aiTickTime < AI_TICK_INTERVAL) return;
		_aiTickTime = 0f;
		// The tick is consumed even when AI is disabled or the player is gone.
		if (!Global.IsAIEnabled || _player == null || !GodotObject.IsInstanceValid(_player)) return;

		Vector3 playerPos = _player.GlobalPosition;
		foreach (var cube in _aiCubes)
		{
			if (cube is not Player agent || !GodotObject.IsInstanceValid(agent) || agent.Sleeping) continue;
			// Agents that received possession input within the last 500 ms are left to that input.
			if (_possessedAt.TryGetValue(agent.PlayerUUID, out ulong at) && Time.GetTicksMsec() - at < POSSESSION_HOLD_MS) continue;
			var trainer = agent.GetNodeOrNull<LoomTrainer>("LoomTrainer");
			// An agent is not steered before its model exists or while it is training.
			if (trainer == null || !trainer.IsModelInitialized || trainer.IsTraining) continue;
			float[] input = MovementTraining_v0_0_1.PrepareInput(playerPos, agent.GlobalPosition, agent.LinearVelocity);
			// The agent's PlayerIndex goes to Forward along with the input, and the returned
			// action index goes to ApplyAction.
			int action = trainer.Forward(input, agent.PlayerIndex);
			MovementTraining_v0_0_1.ApplyAction(action, agent, playerPos, agent.GlobalPosition);
		}
	}

	private float _aiTickTime;
	private const ulong POSSESSION_HOLD_MS = 500;
	/// <summary>
	/// Keyed by PlayerUUID, this holds the engine tick in milliseconds of the latest possession
	/// input.
	/// </summary>
	private readonly Dictionary<string, ulong> _possessedAt = new();

	/// <summary>
	/// An unknown UUID, or one whose body is freed, is ignored; otherwise the body is woken and its
	/// input fields are overwritten.
	/// </summary>
	public void ApplyPossessionInput(string uuid, float moveForward, float moveRight, float rotation, bool jump, bool crouch, bool lasso, bool shoot, bool boost, bool teleport, bool combatMode)
	{
		Player target = null;
		foreach (var cube in _aiCubes)
		{
			if (cube is Player player && player.PlayerUUID == uuid)
			{
				target = player;
				break;
			}
		}
		
		if (target == null || !GodotObject.IsInstanceValid(target)) return;
		
		// Ensure physics is awake so input has effect
		target.Sleeping = false;
		_possessedAt[uuid] = Time.GetTicksMsec();
		
		// Store target inputs on the Player node
		target.InputForward = moveForward;
		target.InputRotation = rotation;
		target.InputJump = jump;
		target.InputCrouch = crouch;
		target.InputLasso = lasso;
		target.InputShoot = shoot;
		target.InputBoost = boost;
		target.InputTeleport = teleport;
		target.SetCombatMode(combatMode);
	}

	/// <summary>
	/// Agents form a ring of radius 10 around centerPosition in the plane perpendicular to
	/// surfaceNormal, raised 2 units along it; Forward replaces Up when the normal is vertical.
	/// </summary>
	public void TeleportAI(Vector3 centerPosition, Vector3 surfaceNormal, Basis basis)
	{
		var spacing = 10.0f;
		
		for (int i = 0; i < _aiCubes.Count; i++)
		{
			if (!GodotObject.IsInstanceValid(_aiCubes[i])) continue;
			
			// Angles use the full list count, so a freed slot still keeps its gap; with 5 agents
			// they sit 72° apart.
			var angle = (float)i / _aiCubes.Count * Mathf.Pi * 2.0f;
			var tangent = surfaceNormal.Cross(Vector3.Up).Normalized();
			if (tangent.LengthSquared() < 0.001f)
				tangent = surfaceNormal.Cross(Vector3.Forward).Normalized();
			
			var bitangent = tangent.Cross(surfaceNormal).Normalized();
			
			var offset = (tangent * Mathf.Cos(angle) + bitangent * Mathf.Sin(angle)) * spacing;
			_aiCubes[i].GlobalPosition = centerPosition + offset + surfaceNormal * 2.0f;
			_aiCubes[i].Basis = basis;
		}
	}

	public void TeleportAI_Simple(Vector3 targetPos)
	{
		var list = this.AICubes;
		float spacing = 2.0f;
		int cols = 5;

		for (int i = 0; i < list.Count; i++)
		{
			var cube = list[i];
			if (cube != null && GodotObject.IsInstanceValid(cube))
			{
				// With 5 columns and spacing 2, x runs -5,-3,-1,1,3 and each row adds 2 to z
				// starting at 2, so i=7 lands at (-1,0,4).
				float x = (i % cols) * spacing - (spacing * cols / 2f);
				float z = (i / cols) * spacing + 2;
				Vector3 pos = targetPos + new Vector3(x, 0, z);
				if (cube is Player aiCube)
				{
					aiCube.TeleportTo(pos);
					aiCube.LinearVelocity = Vector3.Zero;
					aiCube.AngularVelocity = Vector3.Zero;
				}
				else
				{
					cube.GlobalPosition = pos;
					cube.LinearVelocity = Vector3.Zero;
					cube.AngularVelocity = Vector3.Zero;
					cube.GlobalRotation = Vector3.Zero;
				}
			}
		}
	}

	public void SetAIVisibility(bool visible)
	{
		foreach (var cube in _aiCubes)
		{
			if (cube != null && GodotObject.IsInstanceValid(cube))
			{
				// Only the PlayerVisuals child is hidden; physics and steering continue.
				var visuals = cube.GetNodeOrNull<Node3D>("PlayerVisuals");
				if (visuals != null)
				{
					visuals.Visible = visible;
				}
			}
		}
	}

	/// <summary>
	/// Planet grid data takes priority; the stored centre and the planet object are used only when
	/// the grid is null or empty.
	/// </summary>
	private Vector3 FindNearestPlanetCenter(Vector3 position, Vector3 playerPlanetCenter)
	{
		// Use Global.PlanetsGrid to find nearest planet center if current center is missing
		if (Global.PlanetsGrid == null || Global.PlanetsGrid.Count == 0)
		{
			// Fallback: use current planet center or try to get from _currentPlanet
			if (_currentPlanetCenter != Vector3.Zero) return _currentPlanetCenter;
			if (_currentPlanet != null && GodotObject.IsInstanceValid(_currentPlanet)) return _currentPlanet.GetPlanetCenter();
			return Vector3.Zero;
		}
		
		// Find nearest planet center from Global.PlanetsGrid
		Vector3 nearestCenter = Vector3.Zero;
		// Scans every planet in every grid cell; Vector3.Zero comes back if all cells are empty.
		float minDist = float.MaxValue;
		
		foreach (var kvp in Global.PlanetsGrid)
		{
			foreach (var planetData in kvp.Value)
			{
				float dist = position.DistanceTo(planetData.Position);
				if (dist < minDist)
				{
					minDist = dist;
					nearestCenter = planetData.Position;
				}
			}
		}
		
			return nearestCenter;
	}

	private void NotifyStatus(string status)
	{
		// With no subscribers the status is dropped.
		OnStatusUpdated?.Invoke(status);
	}
	/// <summary>
	/// The human player sets its checkpoint first, then every valid agent sets its own.
	/// </summary>
	public void PlayerPlanetCheckpoint() {
		_player.SetPlanetCheckpoint();
		foreach (var cube in _aiCubes) {
			if (cube is Player aiPlayer && GodotObject.IsInstanceValid(aiPlayer)) {
				aiPlayer.SetPlanetCheckpoint();
			}
		}
	}

	/// <summary>
	/// Each body returns to its own saved checkpoint.
	/// </summary>
	public void PlayerTeleportToCheckpoint() {
		_player.TeleportToCheckpoint();
		foreach (var cube in _aiCubes) {
			if (cube is Player aiPlayer && GodotObject.IsInstanceValid(aiPlayer)) {
				aiPlayer.TeleportToCheckpoint();
			}
		}
	}

	public event Action<string> OnStatusUpdated;

	// Property accessors
	public int ActiveAICount => _aiCubes.Count;
	public List<RigidBody3D> AICubes => _aiCubes;
	/// <summary>
	/// Changing this affects only the next spawn and leaves live agents alone.
	/// </summary>
	public int TargetAICount 
	{
		get => _numAICubes;
		set => _numAICubes = value;
	}

	/// <summary>
	/// The request goes to Home; without a valid Home only an error is logged.
	/// </summary>
	public void EnterViewerMode(string sceneJson)
	{
		if (_home != null && GodotObject.IsInstanceValid(_home))
		{
			_home.EnterViewerModeDirectly(sceneJson);
		}
		else
		{
			GD.PrintErr($"[AIManager] ❌ Cannot enter viewer mode: Home reference is missing");
		}
	}

	public void ExitViewerMode()
	{
		if (_home != null && GodotObject.IsInstanceValid(_home))
		{
			_home.ExitViewerModeDirectly();
		}
		else
		{
			GD.PrintErr($"[AIManager] ❌ Cannot exit viewer mode: Home reference is missing");
		}
	}
}
