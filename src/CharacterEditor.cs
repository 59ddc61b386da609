/*
 * Gives a body two eyes, each a white sphere with a smaller black pupil set just in front of it on
 * the body's local +Z side.
 */
using Godot;

public static class CharacterEditor
{
    public static void AddEyes(RigidBody3D cube)
    {
        // Subtracting faceOffset puts the whites at z 0.5 and the pupils at z 0.6, so each pupil
        // sits 0.1 in front of its white.
        float faceOffset = 0.6f;
        // Both eyes share these two materials, so editing one material changes both eyes.
        var whiteMat = new StandardMaterial3D { AlbedoColor = new Color(1, 1, 1, 1) };
        var blackMat = new StandardMaterial3D { AlbedoColor = new Color(0, 0, 0, 1) };
        // Scaling the default SphereMesh (radius 0.5) by 0.2 gives a white of radius 0.1, and the
        // pupils at 0.1 scale get radius 0.05.
        var leftEyeWhite = new MeshInstance3D
        {
            Name = "LeftEyeWhite",
            Mesh = new SphereMesh(),
            MaterialOverride = whiteMat,
            Scale = new Vector3(0.2f, 0.2f, 0.2f),
            Position = new Vector3(-0.3f, 0.3f, 1.1f - faceOffset),
        };
        cube.AddChild(leftEyeWhite);
        var leftEyeBlack = new MeshInstance3D
        {
            Name = "LeftEyePupil",
            Mesh = new SphereMesh(),
            MaterialOverride = blackMat,
            Scale = new Vector3(0.1f, 0.1f, 0.1f),
            Position = new Vector3(-0.3f, 0.3f, 1.2f - faceOffset),
        };
        cube.AddChild(leftEyeBlack);
        var rightEyeWhite = new MeshInstance3D
        {
            Name = "RightEyeWhite",
            Mesh = new SphereMesh(),
            MaterialOverride = whiteMat,
            Scale = new Vector3(0.2f, 0.2f, 0.2f),
            Position = new Vector3(0.3f, 0.3f, 1.1f - faceOffset),
        };
        cube.AddChild(rightEyeWhite);
        var rightEyeBlack = new MeshInstance3D
        {
            Name = "RightEyePupil",
            Mesh = new SphereMesh(),
            MaterialOverride = blackMat,
            Scale = new Vector3(0.1f, 0.1f, 0.1f),
            Position = new Vector3(0.3f, 0.3f, 1.2f - faceOffset),
        };
        cube.AddChild(rightEyeBlack);
    }
}
