using Godot;
using System.Globalization;
using System.Text;

/// <summary>
/// The avatar's "MultiplayerSynchronizer" child: the position and scale its authority sets are applied
/// to the avatar and sent to the other peers, whose copies of the avatar (a node of the same path)
/// take them on.
/// </summary>
public partial class CustomMultiplayerSynchronizer : Node
{
    private const string Tag = "SYNC ";
    private Vector3 _position;
    private Vector3 _scale = Vector3.One;
    private static ulong _readFrame = ulong.MaxValue;

    public Vector3 position
    {
        get => _position;
        set { _position = value; Publish(); }
    }

    public Vector3 Scale
    {
        get => _scale;
        set
        {
            _scale = value;
            if (GetParent() is Node3D avatar) avatar.Scale = value;
            Publish();
        }
    }

    private void Publish()
    {
        var peer = Multiplayer.MultiplayerPeer;
        if (peer == null || !IsMultiplayerAuthority()) return;
        string msg = string.Join(" ", Tag + GetParent().GetPath(),
            F(_position.X), F(_position.Y), F(_position.Z), F(_scale.X), F(_scale.Y), F(_scale.Z));
        peer.PutPacket(Encoding.UTF8.GetBytes(msg));
    }

    private static string F(float v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>Applies what other peers sent to the avatars they name.</summary>
    public override void _Process(double delta)
    {
        // The peer's packets are shared, so one synchronizer a frame reads them for all avatars.
        var peer = Multiplayer.MultiplayerPeer;
        if (peer == null || _readFrame == Engine.GetProcessFrames()) return;
        _readFrame = Engine.GetProcessFrames();
        while (peer.GetAvailablePacketCount() > 0)
        {
            string msg = Encoding.UTF8.GetString(peer.GetPacket());
            if (!msg.StartsWith(Tag)) continue;
            var parts = msg.Substring(Tag.Length).Split(' ');
            if (parts.Length != 7 || GetTree().Root.GetNodeOrNull(parts[0]) is not Node3D avatar) continue;
            float P(int i) => float.Parse(parts[i], CultureInfo.InvariantCulture);
            avatar.GlobalPosition = new Vector3(P(1), P(2), P(3));
            avatar.Scale = new Vector3(P(4), P(5), P(6));
        }
    }
}
