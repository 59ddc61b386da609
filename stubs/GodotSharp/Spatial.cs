// A plain stand-in for the Godot engine's C# API: 3D nodes, meshes, materials, lights, cameras,
// particles, textures, images and sound, as plain objects holding their properties (nothing is
// rendered or played).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public partial class Node3D : Node
    {
        public new class MethodName : Node.MethodName { public static readonly StringName LookAt = "look_at", LookAtFromPosition = "look_at_from_position"; }
        public new class SignalName : Node.SignalName { public static readonly StringName VisibilityChanged = "visibility_changed"; }
        private Transform3D _transform = Transform3D.Identity;
        private bool _visible = true;
        public Transform3D Transform { get => _transform; set => _transform = value; }
        public Vector3 Position { get => _transform.Origin; set => _transform.Origin = value; }
        public Basis Basis { get => _transform.Basis; set => _transform.Basis = value; }
        public Vector3 Scale { get => _transform.Basis.Scale; set => _transform.Basis = Basis.FromEuler(Rotation).Scaled(value); }
        public Vector3 Rotation { get => _transform.Basis.GetEuler(); set => _transform.Basis = Basis.FromEuler(value).Scaled(Abs(_transform.Basis.Scale)); }
        public Vector3 RotationDegrees
        {
            get { var r = Rotation; return new(Mathf.RadToDeg(r.X), Mathf.RadToDeg(r.Y), Mathf.RadToDeg(r.Z)); }
            set => Rotation = new(Mathf.DegToRad(value.X), Mathf.DegToRad(value.Y), Mathf.DegToRad(value.Z));
        }
        public Quaternion Quaternion { get => _transform.Basis.GetRotationQuaternion(); set => _transform.Basis = new Basis(value).Scaled(Abs(_transform.Basis.Scale)); }
        private static Vector3 Abs(Vector3 v) => v.Abs();
        public bool TopLevel { get; set; }
        public bool Visible { get => _visible; set { if (_visible == value) return; _visible = value; EmitSignal(SignalName.VisibilityChanged); } }
        public event Action VisibilityChanged { add => On(SignalName.VisibilityChanged, value); remove => Off(SignalName.VisibilityChanged, value); }

        private Node3D ParentSpatial => TopLevel ? null : GetParent() as Node3D;
        public Transform3D GlobalTransform
        {
            get { var p = ParentSpatial; return p == null ? _transform : p.GlobalTransform * _transform; }
            set { var p = ParentSpatial; _transform = p == null ? value : p.GlobalTransform.AffineInverse() * value; }
        }
        public Vector3 GlobalPosition
        {
            get => GlobalTransform.Origin;
            set { var gt = GlobalTransform; gt.Origin = value; GlobalTransform = gt; }
        }
        public Basis GlobalBasis
        {
            get => GlobalTransform.Basis;
            set { var gt = GlobalTransform; gt.Basis = value; GlobalTransform = gt; }
        }
        public Vector3 GlobalRotation
        {
            get => GlobalTransform.Basis.GetEuler();
            set { var gt = GlobalTransform; gt.Basis = Basis.FromEuler(value).Scaled(gt.Basis.Scale.Abs()); GlobalTransform = gt; }
        }
        public Vector3 GlobalRotationDegrees
        {
            get { var r = GlobalRotation; return new(Mathf.RadToDeg(r.X), Mathf.RadToDeg(r.Y), Mathf.RadToDeg(r.Z)); }
            set => GlobalRotation = new(Mathf.DegToRad(value.X), Mathf.DegToRad(value.Y), Mathf.DegToRad(value.Z));
        }

        public void Show() => Visible = true;
        public void Hide() => Visible = false;
        public bool IsVisibleInTree() { for (Node n = this; n != null; n = n.GetParent()) if (n is Node3D s && !s.Visible) return false; return IsInsideTree(); }
        public World3D GetWorld3D() => GetViewport()?.GetWorld3D();
        public Vector3 ToGlobal(Vector3 local) => GlobalTransform * local;
        public Vector3 ToLocal(Vector3 global) => GlobalTransform.AffineInverse() * global;

        public void LookAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
        {
            var gt = GlobalTransform;
            var scale = gt.Basis.Scale.Abs();
            var b = Basis.LookingAt(target - gt.Origin, up ?? Vector3.Up, useModelFront);
            GlobalTransform = new Transform3D(b.ScaledLocal(scale), gt.Origin);
        }
        public void LookAtFromPosition(Vector3 position, Vector3 target, Vector3? up = null, bool useModelFront = false)
        {
            GlobalPosition = position;
            LookAt(target, up, useModelFront);
        }
        public void Rotate(Vector3 axis, float angle) => _transform.Basis = new Basis(axis, angle) * _transform.Basis;
        public void RotateObjectLocal(Vector3 axis, float angle) => _transform.Basis = _transform.Basis * new Basis(axis, angle);
        public void RotateX(float angle) => Rotate(Vector3.Right, angle);
        public void RotateY(float angle) => Rotate(Vector3.Up, angle);
        public void RotateZ(float angle) => Rotate(Vector3.Back, angle);
        public void GlobalRotate(Vector3 axis, float angle) { var gt = GlobalTransform; gt.Basis = new Basis(axis, angle) * gt.Basis; GlobalTransform = gt; }
        public void GlobalTranslate(Vector3 offset) => GlobalPosition += offset;
        public void Translate(Vector3 offset) => _transform.Origin += _transform.Basis * offset;
        public void TranslateObjectLocal(Vector3 offset) => Translate(offset);
        public void ScaleObjectLocal(Vector3 scale) => _transform.Basis = _transform.Basis.ScaledLocal(scale);
        public Node3D GetParentNode3D() => GetParent() as Node3D;
        public void Orthonormalize() => _transform.Basis = _transform.Basis.Orthonormalized();
    }

    public partial class Marker3D : Node3D { }

    public partial class VisualInstance3D : Node3D
    {
        public uint Layers { get; set; } = 1;
        public virtual Aabb GetAabb() => new(new Vector3(-0.5f, -0.5f, -0.5f), Vector3.One);
    }

    public partial class GeometryInstance3D : VisualInstance3D
    {
        public enum ShadowCastingSetting { Off, On, DoubleSided, ShadowsOnly }
        public ShadowCastingSetting CastShadow { get; set; } = ShadowCastingSetting.On;
        public Material MaterialOverride { get; set; }
        public Material MaterialOverlay { get; set; }
        public float Transparency { get; set; }
        public float ExtraCullMargin { get; set; }
        public float VisibilityRangeEnd { get; set; }
        public float VisibilityRangeBegin { get; set; }
        public void SetInstanceShaderParameter(StringName name, Variant value) => SetMeta("__shader_" + name, value);
    }

    public partial class MeshInstance3D : GeometryInstance3D
    {
        private readonly Dictionary<int, Material> _overrides = new();
        public Mesh Mesh { get; set; }
        public NodePath Skeleton { get; set; } = "..";
        public override Aabb GetAabb() => Mesh?.GetAabb() ?? new Aabb();
        public Material GetSurfaceOverrideMaterial(int surface) => _overrides.TryGetValue(surface, out var m) ? m : null;
        public void SetSurfaceOverrideMaterial(int surface, Material material) => _overrides[surface] = material;
        public int GetSurfaceOverrideMaterialCount() => Mesh?.GetSurfaceCount() ?? 0;
        public Material GetActiveMaterial(int surface) => MaterialOverride ?? GetSurfaceOverrideMaterial(surface) ?? Mesh?.SurfaceGetMaterial(surface);
    }

    public partial class MultiMeshInstance3D : GeometryInstance3D { public MultiMesh Multimesh { get; set; } }

    public partial class MultiMesh : Resource
    {
        public enum TransformFormatEnum { Transform2D, Transform3D }
        private Transform3D[] _transforms = Array.Empty<Transform3D>();
        private Color[] _colors = Array.Empty<Color>();
        public TransformFormatEnum TransformFormat { get; set; }
        public bool UseColors { get; set; }
        public bool UseCustomData { get; set; }
        public Mesh Mesh { get; set; }
        public int VisibleInstanceCount { get; set; } = -1;
        public int InstanceCount
        {
            get => _transforms.Length;
            set { Array.Resize(ref _transforms, value); Array.Resize(ref _colors, value); }
        }
        // An index out of range prints the engine's error and does nothing (a getter answers the default).
        private bool InRange(int instance)
        {
            if ((uint)instance < (uint)_transforms.Length) return true;
            GD.PrintErr($"ERROR: Index p_index = {instance} is out of bounds (multimesh->instances = {_transforms.Length}).");
            return false;
        }
        public void SetInstanceTransform(int instance, Transform3D transform) { if (InRange(instance)) _transforms[instance] = transform; }
        public Transform3D GetInstanceTransform(int instance) => InRange(instance) ? _transforms[instance] : Transform3D.Identity;
        public void SetInstanceColor(int instance, Color color) { if (InRange(instance)) _colors[instance] = color; }
        public Color GetInstanceColor(int instance) => InRange(instance) ? _colors[instance] : default;
    }

    public partial class Label3D : GeometryInstance3D
    {
        public string Text { get; set; } = "";
        public int FontSize { get; set; } = 32;
        public float PixelSize { get; set; } = 0.005f;
        public Color Modulate { get; set; } = Colors.White;
        public Color OutlineModulate { get; set; } = Colors.Black;
        public int OutlineSize { get; set; } = 12;
        public int OutlineRenderPriority { get; set; } = -1;
        public BaseMaterial3D.BillboardModeEnum Billboard { get; set; }
        public bool NoDepthTest { get; set; }
        public bool FixedSize { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Center;
    }

    public partial class Sprite3D : GeometryInstance3D { public Texture2D Texture { get; set; } public float PixelSize { get; set; } = 0.01f; public Color Modulate { get; set; } = Colors.White; public BaseMaterial3D.BillboardModeEnum Billboard { get; set; } }

    public partial class Camera3D : Node3D
    {
        public enum ProjectionType { Perspective, Orthogonal, Frustum }
        private bool _current;
        public float Fov { get; set; } = 75;
        public float Near { get; set; } = 0.05f;
        public float Far { get; set; } = 4000;
        public float Size { get; set; } = 1;
        public ProjectionType Projection { get; set; }
        public uint CullMask { get; set; } = 0xFFFFF;
        public Environment Environment { get; set; }
        public bool Current
        {
            get => _current;
            set
            {
                _current = value;
                if (value && GetViewport() is { } vp)
                    foreach (var c in vp.SelfAndDescendants().OfType<Camera3D>()) if (c != this && c.GetViewport() == vp) c._current = false;
            }
        }
        public void MakeCurrent() => Current = true;
        public void ClearCurrent(bool enableNext = true) => _current = false;
        public bool IsCurrent() => _current;
        public Vector3 ProjectRayOrigin(Vector2 screenPoint) => GlobalPosition;
        public Vector3 ProjectRayNormal(Vector2 screenPoint) => -GlobalBasis.Z;
        public Vector3 ProjectPosition(Vector2 screenPoint, float zDepth) => GlobalPosition - GlobalBasis.Z * zDepth;
        public Vector2 UnprojectPosition(Vector3 worldPoint) => Vector2.Zero;
        public bool IsPositionBehind(Vector3 worldPoint) => (worldPoint - GlobalPosition).Dot(-GlobalBasis.Z) < 0;
    }

    public partial class Light3D : VisualInstance3D
    {
        public Color LightColor { get; set; } = Colors.White;
        public float LightEnergy { get; set; } = 1;
        public float LightIndirectEnergy { get; set; } = 1;
        public float LightSpecular { get; set; } = 0.5f;
        public bool ShadowEnabled { get; set; }
        public float ShadowBias { get; set; } = 0.1f;
        public uint LightCullMask { get; set; } = 0xFFFFFFFF;
    }
    public partial class DirectionalLight3D : Light3D { }
    public partial class OmniLight3D : Light3D { public float OmniRange { get; set; } = 5; public float OmniAttenuation { get; set; } = 1; }
    public partial class SpotLight3D : Light3D { public float SpotRange { get; set; } = 5; public float SpotAngle { get; set; } = 45; public float SpotAttenuation { get; set; } = 1; }

    public partial class Environment : Resource
    {
        public enum BGMode { ClearColor, Color, Sky, Canvas, Keep, CameraFeed }
        public enum AmbientSource { Bg, Disabled, Color, Sky }
        public enum ToneMapper { Linear, Reinhardt, Filmic, Aces }
        public BGMode BackgroundMode { get; set; }
        public Color BackgroundColor { get; set; } = Colors.Black;
        public float BackgroundEnergyMultiplier { get; set; } = 1;
        public AmbientSource AmbientLightSource { get; set; }
        public Color AmbientLightColor { get; set; } = Colors.Black;
        public float AmbientLightEnergy { get; set; } = 1;
        public bool FogEnabled { get; set; }
        public Color FogLightColor { get; set; } = new(0.518f, 0.553f, 0.608f);
        public float FogDensity { get; set; } = 0.01f;
        public float FogLightEnergy { get; set; } = 1;
        public bool GlowEnabled { get; set; }
        public float GlowIntensity { get; set; } = 0.8f;
        public float GlowBloom { get; set; }
        public bool SsaoEnabled { get; set; }
        public ToneMapper TonemapMode { get; set; }
        public Sky Sky { get; set; }
    }
    public partial class Sky : Resource { public Material SkyMaterial { get; set; } }
    public partial class WorldEnvironment : Node { public Environment Environment { get; set; } }

    public partial class World3D : Resource
    {
        private readonly Rid _space;
        public World3D() { _space = new Rid(this); PhysicsServer3D.RegisterSpace(_space); }
        public Rid Space => _space;
        public Environment Environment { get; set; }
        public PhysicsDirectSpaceState3D DirectSpaceState => new(this);
    }

    // ── Resources: meshes, materials, textures ─────────────────────────────────
    public partial class Material : Resource { public Material NextPass { get; set; } public int RenderPriority { get; set; } }
    public partial class BaseMaterial3D : Material
    {
        public enum TransparencyEnum { Disabled, Alpha, AlphaScissor, AlphaHash, AlphaDepthPrePass }
        public enum ShadingModeEnum { Unshaded, PerPixel, PerVertex }
        public enum BlendModeEnum { Mix, Add, Sub, Mul, PremultAlpha }
        public enum CullModeEnum { Back, Front, Disabled }
        public enum DepthDrawModeEnum { OpaqueOnly, Always, Disabled }
        public enum BillboardModeEnum { Disabled, Enabled, FixedY, Particles }
        public enum TextureParam { Albedo, Metallic, Roughness, Emission, Normal }
        public Color AlbedoColor { get; set; } = Colors.White;
        public Texture2D AlbedoTexture { get; set; }
        public float Metallic { get; set; }
        public float Roughness { get; set; } = 1;
        public float MetallicSpecular { get; set; } = 0.5f;
        public bool EmissionEnabled { get; set; }
        public Color Emission { get; set; } = Colors.Black;
        public float EmissionEnergyMultiplier { get; set; } = 1;
        public Texture2D EmissionTexture { get; set; }
        public TransparencyEnum Transparency { get; set; }
        public ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;
        public BlendModeEnum BlendMode { get; set; }
        public CullModeEnum CullMode { get; set; }
        public DepthDrawModeEnum DepthDrawMode { get; set; }
        public BillboardModeEnum BillboardMode { get; set; }
        public bool BillboardKeepScale { get; set; }
        public bool NoDepthTest { get; set; }
        public bool VertexColorUseAsAlbedo { get; set; }
        public bool RimEnabled { get; set; }
        public float Rim { get; set; } = 1;
        public float RimTint { get; set; } = 0.5f;
        public Vector3 Uv1Scale { get; set; } = Vector3.One;
        public Vector3 Uv1Offset { get; set; }
        public bool Uv1Triplanar { get; set; }
        public bool NormalEnabled { get; set; }
        public Texture2D NormalTexture { get; set; }
        public bool ClearcoatEnabled { get; set; }
        public float Clearcoat { get; set; }
        public bool DisableReceiveShadows { get; set; }
        public bool ProximityFadeEnabled { get; set; }
    }
    public partial class StandardMaterial3D : BaseMaterial3D { }
    public partial class ORMMaterial3D : BaseMaterial3D { }
    public partial class Shader : Resource { public string Code { get; set; } = ""; }
    public partial class ShaderMaterial : Material
    {
        private readonly Dictionary<string, Variant> _params = new();
        public Shader Shader { get; set; }
        public void SetShaderParameter(StringName param, Variant value) => _params[param] = value;
        public Variant GetShaderParameter(StringName param) => _params.TryGetValue(param, out var v) ? v : default;
    }

    public abstract partial class Mesh : Resource
    {
        private readonly Dictionary<int, Material> _materials = new();
        public virtual Aabb GetAabb() => new(new Vector3(-0.5f, -0.5f, -0.5f), Vector3.One);
        public virtual int GetSurfaceCount() => 1;
        public Material SurfaceGetMaterial(int surface) => _materials.TryGetValue(surface, out var m) ? m : null;
        public void SurfaceSetMaterial(int surface, Material material) => _materials[surface] = material;
        public ConcavePolygonShape3D CreateTrimeshShape() => new();
    }
    public abstract partial class PrimitiveMesh : Mesh
    {
        public Material Material { get; set; }
        public bool FlipFaces { get; set; }
        protected static Aabb Centered(Vector3 size) => new(size * -0.5f, size);
    }
    public partial class BoxMesh : PrimitiveMesh { public Vector3 Size { get; set; } = Vector3.One; public override Aabb GetAabb() => Centered(Size); }
    public partial class SphereMesh : PrimitiveMesh
    {
        public float Radius { get; set; } = 0.5f;
        public float Height { get; set; } = 1;
        public int RadialSegments { get; set; } = 64;
        public int Rings { get; set; } = 32;
        public bool IsHemisphere { get; set; }
        public override Aabb GetAabb() => Centered(new Vector3(Radius * 2, Height, Radius * 2));
    }
    public partial class CapsuleMesh : PrimitiveMesh
    {
        public float Radius { get; set; } = 0.5f;
        public float Height { get; set; } = 2;
        public int RadialSegments { get; set; } = 64;
        public int Rings { get; set; } = 8;
        public override Aabb GetAabb() => Centered(new Vector3(Radius * 2, Height, Radius * 2));
    }
    public partial class CylinderMesh : PrimitiveMesh
    {
        public float TopRadius { get; set; } = 0.5f;
        public float BottomRadius { get; set; } = 0.5f;
        public float Height { get; set; } = 2;
        public int RadialSegments { get; set; } = 64;
        public int Rings { get; set; } = 4;
        public bool CapTop { get; set; } = true;
        public bool CapBottom { get; set; } = true;
        public override Aabb GetAabb() { float r = Math.Max(TopRadius, BottomRadius); return Centered(new Vector3(r * 2, Height, r * 2)); }
    }
    public partial class PlaneMesh : PrimitiveMesh
    {
        public enum OrientationEnum { X, Y, Z }
        public Vector2 Size { get; set; } = new(2, 2);
        public OrientationEnum Orientation { get; set; } = OrientationEnum.Y;
        public int SubdivideWidth { get; set; }
        public int SubdivideDepth { get; set; }
        public override Aabb GetAabb() => Centered(new Vector3(Size.X, 0, Size.Y));
    }
    public partial class QuadMesh : PlaneMesh { public QuadMesh() { Size = new(1, 1); Orientation = OrientationEnum.Z; } public override Aabb GetAabb() => Centered(new Vector3(Size.X, Size.Y, 0)); }
    public partial class PrismMesh : PrimitiveMesh { public Vector3 Size { get; set; } = Vector3.One; public float LeftToRight { get; set; } = 0.5f; public override Aabb GetAabb() => Centered(Size); }
    public partial class TorusMesh : PrimitiveMesh
    {
        public float InnerRadius { get; set; } = 0.5f;
        public float OuterRadius { get; set; } = 1;
        public int Rings { get; set; } = 64;
        public int RingSegments { get; set; } = 32;
        public override Aabb GetAabb() { float t = (OuterRadius - InnerRadius); return Centered(new Vector3(OuterRadius * 2, t, OuterRadius * 2)); }
    }
    public partial class ArrayMesh : Mesh { }
    public partial class ImmediateMesh : Mesh { }

    public partial class Texture : Resource { }
    public partial class Texture2D : Texture
    {
        public virtual int GetWidth() => GetImage()?.GetWidth() ?? 0;
        public virtual int GetHeight() => GetImage()?.GetHeight() ?? 0;
        public Vector2 GetSize() => new(GetWidth(), GetHeight());
        public virtual Image GetImage() => null;
    }
    public partial class ImageTexture : Texture2D
    {
        private Image _image;
        public static ImageTexture CreateFromImage(Image image) => new() { _image = image };
        public void SetImage(Image image) => _image = image;
        public void Update(Image image) => _image = image;
        public override Image GetImage() => _image;
    }
    public partial class CompressedTexture2D : Texture2D { }
    public partial class PlaceholderTexture2D : Texture2D { }
    public partial class ViewportTexture : Texture2D
    {
        private readonly Viewport _viewport;
        public ViewportTexture() { }
        internal ViewportTexture(Viewport vp) { _viewport = vp; }
        /// <summary>Nothing is rendered, so the viewport's image is blank, of its size.</summary>
        public override Image GetImage()
        {
            var size = _viewport?.GetVisibleRect().Size ?? new Vector2(1152, 648);
            return Image.CreateEmpty((int)size.X, (int)size.Y, false, Image.Format.Rgba8);
        }
    }
    public partial class GradientTexture1D : Texture2D { public Gradient Gradient { get; set; } public int Width { get; set; } = 256; }
    public partial class GradientTexture2D : Texture2D
    {
        public enum FillEnum { Linear, Radial, Square }
        public Gradient Gradient { get; set; }
        public int Width { get; set; } = 64;
        public int Height { get; set; } = 64;
        public FillEnum Fill { get; set; }
        public Vector2 FillFrom { get; set; }
        public Vector2 FillTo { get; set; } = new(1, 0);
        /// <summary>The gradient drawn across the texture's size (square fill: from the centre out).</summary>
        public override Image GetImage()
        {
            var img = Image.CreateEmpty(Width, Height, false, Image.Format.Rgba8);
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                {
                    float u = (x + 0.5f) / Width, v = (y + 0.5f) / Height;
                    float t = Fill switch
                    {
                        FillEnum.Square => Math.Max(Math.Abs(u - 0.5f), Math.Abs(v - 0.5f)) * 2f,
                        FillEnum.Radial => new Vector2(u - 0.5f, v - 0.5f).Length() * 2f,
                        _ => u,
                    };
                    img.SetPixel(x, y, Gradient?.Sample(Math.Clamp(t, 0f, 1f)) ?? Colors.Black);
                }
            return img;
        }
    }
    public partial class NoiseTexture2D : Texture2D { public int Width { get; set; } = 512; public int Height { get; set; } = 512; }
    public partial class CurveTexture : Texture2D { public Curve Curve { get; set; } }

    public partial class Gradient : Resource
    {
        private readonly List<(float offset, Color color)> _points = new() { (0, Colors.Black), (1, Colors.White) };
        public void AddPoint(float offset, Color color) { _points.Add((offset, color)); _points.Sort((a, b) => a.offset.CompareTo(b.offset)); }
        public void SetColor(int point, Color color) => _points[point] = (_points[point].offset, color);
        public void SetOffset(int point, float offset) => _points[point] = (offset, _points[point].color);
        public void RemovePoint(int point) => _points.RemoveAt(point);
        public int GetPointCount() => _points.Count;
        public Color Sample(float offset)
        {
            if (_points.Count == 0) return Colors.Black;
            if (offset <= _points[0].offset) return _points[0].color;
            for (int i = 1; i < _points.Count; i++)
                if (offset <= _points[i].offset)
                {
                    var (o0, c0) = _points[i - 1]; var (o1, c1) = _points[i];
                    return c0.Lerp(c1, o1 == o0 ? 0 : (offset - o0) / (o1 - o0));
                }
            return _points[^1].color;
        }
    }

    public partial class Curve : Resource
    {
        public enum TangentMode { Free, Linear }
        private readonly List<Vector2> _points = new();
        public int AddPoint(Vector2 position, float leftTangent = 0, float rightTangent = 0, TangentMode leftMode = TangentMode.Free, TangentMode rightMode = TangentMode.Free)
        {
            _points.Add(position); _points.Sort((a, b) => a.X.CompareTo(b.X));
            return _points.IndexOf(position);
        }
        public int PointCount => _points.Count;
        public float Sample(float offset)
        {
            if (_points.Count == 0) return 0;
            if (offset <= _points[0].X) return _points[0].Y;
            for (int i = 1; i < _points.Count; i++)
                if (offset <= _points[i].X) { var a = _points[i - 1]; var b = _points[i]; return Mathf.Lerp(a.Y, b.Y, b.X == a.X ? 0 : (offset - a.X) / (b.X - a.X)); }
            return _points[^1].Y;
        }
    }

    public partial class GpuParticles3D : GeometryInstance3D
    {
        public new class SignalName : GeometryInstance3D.SignalName { public static readonly StringName Finished = "finished"; }
        public bool Emitting { get; set; } = true;
        public int Amount { get; set; } = 8;
        public double Lifetime { get; set; } = 1;
        public bool OneShot { get; set; }
        public float Explosiveness { get; set; }
        public float Randomness { get; set; }
        public double Preprocess { get; set; }
        public double SpeedScale { get; set; } = 1;
        public bool LocalCoords { get; set; }
        public Material ProcessMaterial { get; set; }
        public Mesh DrawPass1 { get; set; }
        public Aabb VisibilityAabb { get; set; } = new(new Vector3(-4, -4, -4), new Vector3(8, 8, 8));
        public event Action Finished { add => On(SignalName.Finished, value); remove => Off(SignalName.Finished, value); }
        public void Restart() => Emitting = true;
    }
    public partial class CpuParticles3D : GeometryInstance3D { public bool Emitting { get; set; } = true; public int Amount { get; set; } = 8; public double Lifetime { get; set; } = 1; public bool OneShot { get; set; } public Mesh Mesh { get; set; } }

    public partial class ParticleProcessMaterial : Material
    {
        public enum EmissionShapeEnum { Point, Sphere, SphereSurface, Box, Points, DirectedPoints, Ring }
        public EmissionShapeEnum EmissionShape { get; set; }
        public float EmissionSphereRadius { get; set; } = 1;
        public Vector3 EmissionBoxExtents { get; set; } = Vector3.One;
        public float EmissionRingRadius { get; set; } = 1;
        public float EmissionRingInnerRadius { get; set; }
        public float EmissionRingHeight { get; set; } = 1;
        public Vector3 EmissionRingAxis { get; set; } = new(0, 0, 1);
        public Vector3 Direction { get; set; } = new(1, 0, 0);
        public float Spread { get; set; } = 45;
        public float Flatness { get; set; }
        public Vector3 Gravity { get; set; } = new(0, -9.8f, 0);
        public float InitialVelocityMin { get; set; }
        public float InitialVelocityMax { get; set; }
        public float AngularVelocityMin { get; set; }
        public float AngularVelocityMax { get; set; }
        public float OrbitVelocityMin { get; set; }
        public float OrbitVelocityMax { get; set; }
        public float LinearAccelMin { get; set; }
        public float LinearAccelMax { get; set; }
        public float RadialAccelMin { get; set; }
        public float RadialAccelMax { get; set; }
        public float TangentialAccelMin { get; set; }
        public float TangentialAccelMax { get; set; }
        public float DampingMin { get; set; }
        public float DampingMax { get; set; }
        public float AngleMin { get; set; }
        public float AngleMax { get; set; }
        public float ScaleMin { get; set; } = 1;
        public float ScaleMax { get; set; } = 1;
        public Texture2D ScaleCurve { get; set; }
        public Color Color { get; set; } = Colors.White;
        public Texture2D ColorRamp { get; set; }
        public Texture2D AlphaCurve { get; set; }
        public float HueVariationMin { get; set; }
        public float HueVariationMax { get; set; }
        public bool TurbulenceEnabled { get; set; }
        public float TurbulenceNoiseStrength { get; set; } = 1;
        public float TurbulenceNoiseScale { get; set; } = 9;
    }

    // ── Sound ────────────────────────────────────────────────────────────────
    public partial class AudioStream : Resource { public virtual double GetLength() => 0; }
    public partial class AudioStreamMP3 : AudioStream { public bool Loop { get; set; } }
    public partial class AudioStreamOggVorbis : AudioStream { public bool Loop { get; set; } }
    public partial class AudioStreamWav : AudioStream { public enum LoopModeEnum { Disabled, Forward, PingPong, Backward } public LoopModeEnum LoopMode { get; set; } }
    public partial class AudioStreamGenerator : AudioStream { public float MixRate { get; set; } = 44100; public float BufferLength { get; set; } = 0.5f; }

    /// <summary>Plays nothing: "playing" lasts the stream's length (a placeholder stream has none, so a
    /// one-shot sound ends at once and a looping one plays on).</summary>
    public partial class AudioStreamPlayer : Node
    {
        public new class SignalName : Node.SignalName { public static readonly StringName Finished = "finished"; }
        public AudioStream Stream { get; set; }
        public float VolumeDb { get; set; }
        public float PitchScale { get; set; } = 1;
        public bool Autoplay { get; set; }
        public bool Playing { get; set; }
        public bool StreamPaused { get; set; }
        public StringName Bus { get; set; } = "Master";
        private double _pos;
        public event Action Finished { add => On(SignalName.Finished, value); remove => Off(SignalName.Finished, value); }
        public void Play(float fromPosition = 0) { Playing = true; _pos = fromPosition; }
        public void Stop() => Playing = false;
        public double GetPlaybackPosition() => _pos;
        public override void _Notification(int what) { if (what == NotificationReady && Autoplay) Play(); }
    }
    public partial class AudioStreamPlayer2D : AudioStreamPlayer { public float MaxDistance { get; set; } = 2000; }
    public partial class AudioStreamPlayer3D : Node3D
    {
        public enum AttenuationModelEnum { InverseDistance, InverseSquareDistance, Logarithmic, Disabled }
        public new class SignalName : Node3D.SignalName { public static readonly StringName Finished = "finished"; }
        public AudioStream Stream { get; set; }
        public float VolumeDb { get; set; }
        public float MaxDb { get; set; } = 3;
        public float UnitSize { get; set; } = 10;
        public float MaxDistance { get; set; }
        public float PitchScale { get; set; } = 1;
        public bool Autoplay { get; set; }
        public bool Playing { get; set; }
        public StringName Bus { get; set; } = "Master";
        public AttenuationModelEnum AttenuationModel { get; set; }
        public event Action Finished { add => On(SignalName.Finished, value); remove => Off(SignalName.Finished, value); }
        public void Play(float fromPosition = 0) => Playing = true;
        public void Stop() => Playing = false;
        public override void _Notification(int what) { if (what == NotificationReady && Autoplay) Play(); }
    }
    public static class AudioServer
    {
        private static readonly Dictionary<int, float> Volumes = new();
        private static readonly Dictionary<int, bool> Mutes = new();
        public static int GetBusIndex(StringName busName) => busName == "Master" ? 0 : busName == "Music" ? 1 : busName == "SFX" ? 2 : -1;
        public static void SetBusVolumeDb(int busIdx, float volumeDb) => Volumes[busIdx] = volumeDb;
        public static float GetBusVolumeDb(int busIdx) => Volumes.TryGetValue(busIdx, out var v) ? v : 0;
        public static void SetBusMute(int busIdx, bool enable) => Mutes[busIdx] = enable;
        public static bool IsBusMute(int busIdx) => Mutes.TryGetValue(busIdx, out var m) && m;
    }
}
