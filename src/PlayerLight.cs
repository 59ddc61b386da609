/*
 * Gives its node a shadowless warm point light plus a translucent glowing mesh, both built in code
 * in _Ready and added as children, so the scene needs no extra nodes for them.
 */
using Godot;

public partial class PlayerLight : Node3D
{
    private OmniLight3D _light;
    private MeshInstance3D _glowSphere;
	
    public override void _Ready()
    {
		// ADD THE MAIN LIGHT EMITTER	
        _light = new OmniLight3D();
        _light.LightColor = new Color(1.0f, 1.0f, 0.9f);
        _light.LightEnergy = 6.0f;
        _light.OmniRange = 8.0f;
        // The light reaches 8 units, and shadows are off for it.
        _light.OmniAttenuation = 0.4f;
        _light.ShadowEnabled = false;
        AddChild(_light);
		
		// ADD THE VOLUMETRIC GLOW SPHERE
        _glowSphere = new MeshInstance3D();
        var sphereMesh = new SphereMesh();
        sphereMesh.Radius = 1.5f;
        sphereMesh.Height = 1.5f;
        _glowSphere.Mesh = sphereMesh;
		
		// Create a material for the glow
        var material = new StandardMaterial3D();
        // Unshaded with an albedo alpha of 0.1 makes the mesh a faint see-through glow that scene
        // lighting does not darken, while emission gives it a bluish tint.
        material.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
        material.EmissionEnabled = true;
        material.Emission = new Color(0.6f, 0.6f, 1.0f);
        material.EmissionEnergyMultiplier = 3.0f;
        material.AlbedoColor = new Color(1.0f, 1.0f, 1.0f, 0.1f);
        material.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;

        _glowSphere.MaterialOverride = material;
        AddChild(_glowSphere);
    }
}
