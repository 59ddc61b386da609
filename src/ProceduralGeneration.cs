using Godot;
using System.Collections.Generic;

public partial class ProceduralGeneration : Node3D
{
	private PlanetManager _planetManager;
	
	// Public property to access the planet manager
	public PlanetManager PlanetManager => _planetManager;
	
	public override void _Ready()
	{
		// Initialize the planet manager
		_planetManager = new PlanetManager();
		// The manager must be in the tree before infinite mode is enabled and before Initialize
		// asks it for planets.
		AddChild(_planetManager);
		
		// Enable INFINITE planet generation mode
		// Planets will be generated based on player position in a 800x800 area
		_planetManager.EnableInfiniteMode(800f, 800f);
		
		GD.Print("[ProceduralGeneration] 🌍 Planet Manager initialized with INFINITE generation mode");
	}
	
	// Generates the planets around a specific world position (for trail levels)
	public void Initialize(Vector3 spawnWorldPos)
	{
		// Trigger first update to generate planets around the spawn position
		_planetManager.UpdatePlanets(new List<Vector3> { spawnWorldPos });
		GD.Print($"[ProceduralGeneration] 🌍 Spawning at world position: {spawnWorldPos}");
	}
	
	/// <summary>
	/// Only direct children of the manager are searched, and the first Planet whose local Position
	/// lies within 0.1 of the given point is returned; null when nothing matches or the manager is
	/// not yet set up.
	/// </summary>
	public Planet FindPlanetNodeByPosition(Vector3 position)
	{
		// Extract planet from PlanetManager
		if (_planetManager != null)
		{
			foreach (Node child in _planetManager.GetChildren())
			{
				if (child is Planet planet && planet.Position.DistanceTo(position) < 0.1f)
				{
					return planet;
				}
			}
		}
		return null;
	}
}
