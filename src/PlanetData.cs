/*
 * Holds one planet's position, seed, name and biome number, plus tree and resource position lists
 * that the constructor creates empty and the add methods append to.
 */
using Godot;
using System.Collections.Generic;

public class PlanetData
{
    public Vector3 Position { get; set; }
    public int Seed { get; set; }
    public string Name { get; set; }
    public List<Vector3> ResourceLocations { get; set; }
    public List<Vector3> TreeLocations { get; set; }
    /// <summary>
    /// The constructor never sets this, so it stays 0 until assigned.
    /// </summary>
    public int BiomeType { get; set; }

    public PlanetData(Vector3 pos, int seed, string name)
    {
        Position = pos;
        Seed = seed;
        Name = name;
        ResourceLocations = new List<Vector3>();
        TreeLocations = new List<Vector3>();
    }

    public void AddResource(Vector3 resourcePos)
    {
        ResourceLocations.Add(resourcePos);
    }

    public void AddTree(Vector3 treePos)
    {
        TreeLocations.Add(treePos);
    }
}
