/*
 * Gives a physics body a pulsing, surface-tinted look and, when it is destroyed, scatters smaller
 * copies of the organic scene that chase a target. _Ready takes the parent RigidBody3D and its
 * mesh, and subscribes to the sibling DestructibleObject's destruction event, which _ExitTree
 * unsubscribes again. On destruction, HandleDestruction spawns 3 to 5 copies and marks each one
 * through SetMiniBlob. That switches their _Process to a countdown branch that pulls them toward
 * the target and then frees them. Other bodies are tinted each frame from metadata on the body and
 * scaled by a sine pulse.
 */
using Godot;

public partial class OrganicBlob : Node
{
    private RigidBody3D _body;
    private MeshInstance3D _mesh;
    private float _time = 0.0f;
    /// <summary>
    /// Captured once in _Ready, this is the base that both the pulse and the end-of-life shrink
    /// multiply.
    /// </summary>
    private Vector3 _originalScale;
    
    private int _currentPlanetType = -1; 
    
    // Mini Blob logic
    private bool _isMiniBlob = false;
    private Node3D _target;
    private float _lifeTimer = 0f;
    /// <summary>
    /// Lifetime in seconds, of which the last second is spent shrinking.
    /// </summary>
    private const float MINI_BLOB_LIFETIME = 5.0f;

    public override void _Ready()
    {
        // The script must sit directly under a RigidBody3D, because every physics call goes
        // through this parent.
        _body = GetParent<RigidBody3D>();
        _mesh = _body.GetNodeOrNull<MeshInstance3D>("MeshInstance3D");
        if (_mesh != null) 
        {
            _originalScale = _mesh.Scale;
        }

        // Connetti segnale di morte
        var destructible = _body.GetNodeOrNull<DestructibleObject>("DestructibleObject");
        if (destructible != null)
        {
            // The matching unsubscribe in _ExitTree stops the event from calling into a node that
            // has left the tree.
            destructible.OnDestroyed += HandleDestruction;
        }
    }
    
    public override void _ExitTree()
    {
        if (_body != null)
        {
            var destructible = _body.GetNodeOrNull<DestructibleObject>("DestructibleObject");
            if (destructible != null)
            {
                destructible.OnDestroyed -= HandleDestruction;
            }
        }
    }
    
    private void HandleDestruction(Node attacker)
    {
        // Spawn 3-5 Mini Blobs
        int count = GD.RandRange(3, 5);
        var scn = GD.Load<PackedScene>("res://scenes/organic.tscn");
        
        if (scn == null) return;

        for (int i = 0; i < count; i++)
        {
            RigidBody3D mini = scn.Instantiate<RigidBody3D>();
            // Each copy is added to the root before its GlobalPosition is set, so it is in the
            // tree and does not depend on this body, which is being destroyed.
            GetTree().Root.AddChild(mini);
            
            // Posiziona intorno al corpo distrutto, in una direzione casuale
            Vector3 offset = new Vector3(GD.Randf()-0.5f, GD.Randf()-0.5f, GD.Randf()-0.5f).Normalized() * 0.5f;
            mini.GlobalPosition = _body.GlobalPosition + offset;
            
            var miniScript = mini.GetNode<OrganicBlob>("OrganicBlobScript");
            if (miniScript != null) // It's an Organism, not Structure
            {
                // Se abbiamo l'attaccante, settiamolo come target
                // The attacker might be freed if it was a projectile. Check validity.
                var target = attacker as Node3D;
                // The fallback is the first node in the "player" group; with neither available the
                // copy gets a null target and only counts down.
                if (target == null || !GodotObject.IsInstanceValid(target))
                {
                    var players = GetTree().GetNodesInGroup("player");
                    if (players.Count > 0) target = players[0] as Node3D;
                }

                // È un organismo, attiva logica Mini Blob
                miniScript.SetMiniBlob(target);
                // Rimpicciolisci visivamente all'inizio
                mini.Scale = Vector3.One * 0.4f;
            }

            // Lanciali
            Vector3 impulseDir = offset.Normalized();
            // Pushes each copy outward along its own spawn direction, away from the centre.
            mini.ApplyCentralImpulse(impulseDir * 15.0f);
        }
    }
    
    public void SetMiniBlob(Node3D target)
    {
        _isMiniBlob = true;
        _target = target;
        _lifeTimer = MINI_BLOB_LIFETIME;
    }

    public override void _Process(double delta)
    {
        _time += (float)delta;
        
        // Copies skip both the tint and the pulse, so their look changes only through the shrink.
        if (_isMiniBlob)
        {
            HandleMiniBlobLogic((float)delta);
            return;
        }
        
        // 1. Rileva Surface reale
        string surface = "Space";
        
        // Se abbiamo metadata di surface type
        if (_body.HasMeta("surface_type"))
        {
            // The "surface_type" metadata wins over "in_liquid" when both are set.
            surface = _body.GetMeta("surface_type").AsString();
            UpdateAppearance(surface);
        }
        else if (_body.HasMeta("in_liquid"))
        {
            string liquid = _body.GetMeta("liquid_type").AsString();
            // A "Liquid_" name matches no case in UpdateAppearance, so it falls to the default
            // grey, as "Space" does.
            UpdateAppearance("Liquid_" + liquid);
        }
        else
        {
            UpdateAppearance("Space");
        }

        // 2. Effetto visivo comune
        if (_mesh != null)
        {
            // Scale swings between 0.9 and 1.1 of the original, with a period of about 2.09 s.
            float pulse = Mathf.Sin(_time * 3.0f) * 0.1f + 1.0f;
            _mesh.Scale = _originalScale * pulse;
        }
    }
    
    private void HandleMiniBlobLogic(float delta)
    {
        _lifeTimer -= delta;
        
        // Shrink a fine vita
        if (_lifeTimer <= 1.0f)
        {
            // The scale factor equals the seconds left, so with 0.5 s remaining the mesh is half
            // size.
            float shrink = _lifeTimer;
            if (shrink < 0) shrink = 0;
            if (_mesh != null) _mesh.Scale = _originalScale * shrink;
            
            if (_lifeTimer <= 0)
            {
                _body.QueueFree();
                return;
            }
        }
        
        // Attract to target
        if (_target != null && GodotObject.IsInstanceValid(_target))
        {
            Vector3 dir = (_target.GlobalPosition - _body.GlobalPosition).Normalized();
            
            // Attrazione magnetica
            float strength = 60.0f; 
            // Multiplying by Mass gives every copy the same acceleration of 60 toward the target.
            _body.ApplyCentralForce(dir * strength * _body.Mass);
            
            // Counteract gravity for floating effect (Reduced to allow floor stability)
            _body.ApplyCentralForce(Vector3.Up * 9.8f * _body.Mass * 0.9f);
            
            // Check for contact impact
            float dist = _body.GlobalPosition.DistanceTo(_target.GlobalPosition);
            // Within 2 units the impulse is applied on every frame the copy stays close, scaled by
            // the copy's own mass.
            if (dist < 2.0f) 
            {
                 // Boost physical interaction
                 if (_target is RigidBody3D targetBody)
                 {
                     targetBody.ApplyCentralImpulse(dir * 50.0f * _body.Mass);
                 }
            }
        }
    }

    private void UpdateAppearance(string environmentType)
    {
        Color targetColor = new Color(1, 1, 1, 1);
        
        switch(environmentType)
        {
            case "Water": targetColor = new Color(0f, 0.5f, 1f, 1f); break;
            case "Lava": targetColor = new Color(1f, 0.2f, 0f, 1f); break;
            case "Grass": targetColor = new Color(0.2f, 0.8f, 0.2f, 1f); break;
            case "Ice": targetColor = new Color(0.8f, 0.9f, 1f, 1f); break;
            case "Crystal": targetColor = new Color(0.8f, 0.2f, 0.8f, 1f); break;
            case "Jelly": targetColor = new Color(0.5f, 0f, 0.5f, 1f); break;
            case "Organic": targetColor = new Color(1f, 0.6f, 0.6f, 1f); break;
            default: targetColor = new Color(0.5f, 0.5f, 0.5f, 1f); break;
        }

        // Shared Material Handling
        if (_mesh != null) 
        {
            var mat = _mesh.GetSurfaceOverrideMaterial(0) as StandardMaterial3D;
            if (mat == null) 
            {
                // Crea indipendente se non esiste
                mat = new StandardMaterial3D();
                _mesh.SetSurfaceOverrideMaterial(0, mat);
            }
            
            // Moves the colour 5% toward the target per frame, so the speed depends on frame rate;
            // from white toward Lava, green goes 1 → 0.96 after one frame.
            mat.AlbedoColor = mat.AlbedoColor.Lerp(targetColor, 0.05f);
        }
    }
}
