/*
 * Plain data types for scenes built from boxes. BlockData and SceneData use their property names
 * as written, while SceneObject, ShapeData and RemoteSceneMeta map lowercase JSON keys through
 * JsonPropertyName attributes.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

public class BlockData
{
    public string Name { get; set; }
    /// <summary>
    /// Position and Rotation start as three-element zero arrays, so indexing [0] to [2] works on a
    /// block built without them. SpawnBlocksInWorld reads Rotation as radians.
    /// </summary>
    public float[] Position { get; set; } = new float[3];
    public float[] Rotation { get; set; } = new float[3];
    public float Width { get; set; }
    public float Height { get; set; }
    public float Depth { get; set; }
}

public class SceneData
{
    public string Name { get; set; }
    public List<BlockData> Blocks { get; set; } = new();
}

public class SceneObject
{
    [JsonPropertyName("type")]   public string Type { get; set; }
    [JsonPropertyName("name")]   public string Name { get; set; }
    /// <summary>
    /// Pos and Euler have no default, so they stay null when the JSON lacks those keys.
    /// </summary>
    [JsonPropertyName("pos")]    public float[] Pos { get; set; }
    [JsonPropertyName("euler")]  public float[] Euler { get; set; }
    [JsonPropertyName("shape")]  public ShapeData Shape { get; set; }
}

public class ShapeData
{
    /// <summary>
    /// The dimensions are nullable, so a key missing from the JSON reads as null rather than zero.
    /// </summary>
    [JsonPropertyName("width")]  public float? Width { get; set; }
    [JsonPropertyName("height")] public float? Height { get; set; }
    [JsonPropertyName("depth")]  public float? Depth { get; set; }
    [JsonPropertyName("radius")] public float? Radius { get; set; }
}

public class RemoteSceneMeta
{
    [JsonPropertyName("data")]     public string Data { get; set; }
    [JsonPropertyName("slug")]     public string Slug { get; set; }
    [JsonPropertyName("url")]      public string Url { get; set; }
    [JsonPropertyName("username")] public string Username { get; set; }
}
