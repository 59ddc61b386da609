/*
 * Maps world positions to grid cells using Global's horizontal and vertical spacing, and maps
 * cells back to spawn points. It moves rigid bodies to those points and zeroes their velocities,
 * so they do not keep their old motion.
 */
using Godot;

public class UniverseMap
{
    public Vector3I GetGridCoordinates(Vector3 worldPos)
    {
        // Each axis is rounded to the nearest cell, so it reverses the multiplication in
        // GetPlanetSpawnPosition for cell centres.
        return new Vector3I(
            Mathf.RoundToInt(worldPos.X / Global.GridSpacing),
            Mathf.RoundToInt(worldPos.Y / Global.VerticalSpacing),
            Mathf.RoundToInt(worldPos.Z / Global.GridSpacing)
        );
    }

    public void TeleportToPlanet(RigidBody3D body, Vector3I gridCoords)
    {
        if (body == null) return;

        Vector3 spawnPos = GetPlanetSpawnPosition(gridCoords);

        body.GlobalPosition = spawnPos;
        // Both velocities are cleared so the body does not carry its previous momentum to the new
        // place.
        body.LinearVelocity = Vector3.Zero;
        body.AngularVelocity = Vector3.Zero;
    }

    public Vector3 GetPlanetSpawnPosition(Vector3I gridCoords)
    {
        float posX = gridCoords.X * Global.GridSpacing;
        float posY = gridCoords.Y * Global.VerticalSpacing;
        float posZ = gridCoords.Z * Global.GridSpacing;

        Vector3 planetCenter = new Vector3(posX, posY, posZ);

        // A fresh randomized generator is made on each call, so repeated spawns at one cell land
        // on different points.
        var rng = new RandomNumberGenerator();
        rng.Randomize();

        float offsetX = rng.RandfRange(-5.0f, 5.0f);
        float offsetZ = rng.RandfRange(-5.0f, 5.0f);

        float altitudeBoost = rng.RandfRange(0.0f, 5.0f);
        // The offset is up to 5 units horizontally on X and Z, and 175 to 180 units above the cell
        // centre.
        Vector3 spawnOffset = new Vector3(offsetX, 175.0f + altitudeBoost, offsetZ);

        return planetCenter + spawnOffset;
    }

    public void TeleportToPosition(RigidBody3D body, Vector3 worldPos)
    {
        if (body == null) return;

        GD.Print($"[UniverseMap] ⚡ Teleporting {body.Name} to world position {worldPos}");
        body.GlobalPosition = worldPos;
        body.LinearVelocity = Vector3.Zero;
        body.AngularVelocity = Vector3.Zero;
    }
}
