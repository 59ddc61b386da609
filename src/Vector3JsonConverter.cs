/*
 * Converts Godot Vector3 values to and from JSON objects with x, y and z number properties for
 * System.Text.Json. Read scans the object's tokens and matches property names regardless of case,
 * while Write always emits lowercase names.
 */
using Godot;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

public class Vector3JsonConverter : JsonConverter<Vector3>
{
    public override Vector3 Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject) throw new JsonException();

        // Components absent from the object stay zero, so {"x":1} reads as (1, 0, 0).
        float x = 0, y = 0, z = 0;

        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject) break;
            if (reader.TokenType == JsonTokenType.PropertyName)
            {
                string propertyName = reader.GetString();
                // Advances from the property name to its value token before GetDouble.
                reader.Read(); // Move to value

                switch (propertyName.ToLower())
                {
                    case "x": x = (float)reader.GetDouble(); break;
                    case "y": y = (float)reader.GetDouble(); break;
                    case "z": z = (float)reader.GetDouble(); break;
                }
            }
        }

        return new Vector3(x, y, z);
    }

    public override void Write(Utf8JsonWriter writer, Vector3 value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteNumber("x", value.X);
        writer.WriteNumber("y", value.Y);
        writer.WriteNumber("z", value.Z);
        writer.WriteEndObject();
    }
}
