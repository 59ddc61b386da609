using Godot;

/// <summary>
/// Progress of a checkpoint bubble under the laser. Weapons adds it as "BubbleComponent" under the
/// bubble body; once the progress reaches 1 the bubble pops and the planet spawns a Dync there.
/// </summary>
public partial class Bubble : Node
{
    private RigidBody3D _target;
    private Planet _planet;
    private int _bubbleIndex;
    private float _progress;
    private bool _inProgress;
    private bool _completed;

    public void Initialize(RigidBody3D target, Planet planet, int bubbleIndex)
    {
        _target = target;
        _planet = planet;
        _bubbleIndex = bubbleIndex;
    }

    public bool IsCompleted() => _completed;

    public float GetProgress() => _progress;

    public void StartProgress() => _inProgress = !_completed;

    public void StopProgress() => _inProgress = false;

    public void AddProgress(float amount, Player by)
    {
        if (!_inProgress || _completed) return;
        _progress = Mathf.Min(1f, _progress + amount);
        if (_progress >= 1f) Complete(by);
    }

    private void Complete(Player by)
    {
        _completed = true;
        _inProgress = false;
        GD.Print($"[Bubble] Bubble {_bubbleIndex} completed by {by?.Name}");
        if (_planet != null && GodotObject.IsInstanceValid(_planet) && _target != null)
            _planet.SpawnDyncAtLocation(_target.GlobalPosition, _target.GlobalRotation, _bubbleIndex);
        if (_target != null && GodotObject.IsInstanceValid(_target))
        {
            _target.Visible = false;
            _target.ProcessMode = ProcessModeEnum.Disabled;
        }
    }
}
