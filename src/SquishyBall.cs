/*
 * Gives a rigid ball a squash effect. Each contact sets the squish to 0.8, every physics tick
 * eases it toward zero, and the value is written to the mesh shader's squish_amount.
 */
using Godot;

public partial class SquishyBall : RigidBody3D
{
	private MeshInstance3D _mesh;
	private float _squish = 0f;

	public override void _Ready()
	{
		_mesh = GetNode<MeshInstance3D>("MeshInstance3D");
		// Godot emits body_entered only when contact monitoring is enabled with contacts reported.
		Connect("body_entered", new Callable(this, nameof(OnBodyEntered)));
		GD.Print("SquishyBall script attached and ready!");
	}

	public override void _PhysicsProcess(double delta)
	{
		// Each tick removes a delta*2 share. At 60 ticks a second that is about 3.3%, so 0.8 falls
		// to roughly 0.1 in one second.
		_squish = Mathf.Lerp(_squish, 0f, (float)delta * 2.0f);
		UpdateSquish();
	}

	private void OnBodyEntered(Node body)
	{
		_squish = 0.8f;
		UpdateSquish();
		GD.Print("Ball hit something! Squish = ", _squish);
	}

	private void UpdateSquish()
	{
		// If the override is another material type, the cast throws. A null override reaches the
		// else branch.
		var shader = (ShaderMaterial)_mesh.MaterialOverride;
		if (shader != null)
		{
			shader.SetShaderParameter("squish_amount", _squish);
			GD.Print("Squish amount set to: ", _squish);
		}
		else
		{
			GD.PrintErr("ShaderMaterial is null!");
		}
	}
}
