/*
 * Draws a cartoon face, two eyes and a smile, into a 512x512 transparent texture and shows it on a
 * mesh through a spatial shader that blends it over a simply lit base color on the positive-Z
 * side. ApplyFaceToMesh must run first: it stores the mesh and color, builds the material, and
 * schedules the first blink 3 to 5 seconds ahead. Each frame, _Process advances a blink state
 * machine that redraws the whole texture at the current blink progress. The setters change one
 * shape value and, once the material exists, redraw the texture at the current progress.
 */
using Godot;
using System;

public partial class FaceManager : Node
{
    private ShaderMaterial _faceMaterial;
    private Color _baseColor;
    private MeshInstance3D _targetMesh;
    /// <summary>
    /// 0 means eyes fully open and 1 means eye radius shrunk to its minimum; CreateFaceTexture
    /// takes this value directly.
    /// </summary>
    private float _blinkProgress = 0f;
    /// <summary>
    /// +1 while the eyes close, -1 while they reopen.
    /// </summary>
    private float _blinkDirection = 1f;
    /// <summary>
    /// Seconds since engine start, the same clock UpdateBlinking reads from Time.GetTicksMsec.
    /// </summary>
    private double _nextBlinkTime = 0;
    private bool _isBlinking = false;

    // Face customization parameters
    private float _eyeSpacingMultiplier = 0.2f;
    /// <summary>
    /// A fraction of the image size: 0.08 * 512 = 40.96 px, truncated to a radius of 40 when the
    /// eye is open.
    /// </summary>
    private float _eyeSizeMultiplier = 0.08f;
    private float _mouthRadiusMultiplier = 0.12f;
    private float _eyeYPosition = 0.4f;  // 0-1, higher = lower on face
    private float _mouthYPosition = 0.55f;  // 0-1, higher = lower on face

    public FaceManager()
    {
        // Sets the node name used in the scene tree.
        Name = "FaceManager";
    }

    public void ApplyFaceToMesh(MeshInstance3D mesh, Color baseColor)
    {
        _targetMesh = mesh;
        _baseColor = baseColor;
        CreateBlinkingFace();
    }

    private void CreateBlinkingFace()
    {
        // Create initial face with eyes open (blinkProgress = 0)
        var faceTexture = CreateFaceTexture(0f);

        // Create face shader material
        _faceMaterial = new ShaderMaterial();
        
        // Create shader code
        var shader = new Shader();
        // UVs come from the object-space vertex position, so x and y in -1..1 map to 0..1; the
        // face fits a mesh of about that extent. The fade mask is 1 within 0.3 UV of the center
        // and 0 beyond 0.5, and step(0, z) hides the face where z is negative.
        shader.Code = @"
shader_type spatial;
render_mode blend_mix, depth_draw_opaque, cull_back;

uniform vec3 base_color : source_color = vec3(1.0, 1.0, 1.0);
uniform sampler2D face_texture : source_color;

varying vec3 vertex_position;
varying vec3 vertex_normal;

void vertex() {
    vertex_position = VERTEX;
    vertex_normal = NORMAL;
}

void fragment() {
    // Basic lighting
    vec3 light_dir = normalize(vec3(5.0, 5.0, 5.0));
    float diff = max(dot(normalize(vertex_normal), light_dir), 0.3);
    vec3 lit_color = base_color * (0.4 + diff * 0.6);
    
    // Map vertex position to UV coordinates for front face
    // Focus on the Z-positive (front) face of the sphere
    vec2 uv = vec2(
        (vertex_position.x + 1.0) * 0.5,
        1.0 - (vertex_position.y + 1.0) * 0.5  // Flip Y to fix upside down
    );
    
    // Only show face on front-facing surface (positive Z)
    float face_facing = step(0.0, vertex_position.z);
    
    // Fade out at edges
    float center_dist = distance(uv, vec2(0.5, 0.5));
    float fade_mask = smoothstep(0.5, 0.3, center_dist);
    
    // Sample face texture
    vec4 face_color = texture(face_texture, uv);
    
    // Combine masks
    float final_mask = face_facing * fade_mask * face_color.a;
    
    // Blend face over lit color
    vec3 final_color = mix(lit_color, face_color.rgb, final_mask);
    
    ALBEDO = final_color;
}
";

        _faceMaterial.Shader = shader;
        _faceMaterial.SetShaderParameter("base_color", _baseColor);
        _faceMaterial.SetShaderParameter("face_texture", faceTexture);

        // Apply material to mesh
        if (_targetMesh != null)
        {
            // MaterialOverride applies this material to every surface of the mesh.
            _targetMesh.MaterialOverride = _faceMaterial;
        }

        _nextBlinkTime = Time.GetTicksMsec() / 1000.0 + GD.RandRange(3.0, 5.0);
    }

    private ImageTexture CreateFaceTexture(float blinkProgress)
    {
        var imageSize = 512;
        var image = Image.Create(imageSize, imageSize, false, Image.Format.Rgba8);
        image.Fill(new Color(0, 0, 0, 0)); // Transparent background

        var eyeRadius = imageSize * _eyeSizeMultiplier;
        var minEyeRadius = imageSize * 0.01f;
        // Linear shrink between the full and minimum radius, e.g. progress 0.5 gives 40.96 -
        // (40.96 - 5.12) * 0.5 = 23.04, drawn as a radius of 23; the eye stays a circle and only
        // gets smaller.
        var eyeRadiusX = eyeRadius - (eyeRadius - minEyeRadius) * blinkProgress;

        var eyeY = imageSize * _eyeYPosition;
        var eyeSpacing = imageSize * _eyeSpacingMultiplier;
        // With the default 0.2, the eyes sit 102.4 px either side of center: x = 153.6 and 358.4,
        // truncated to 153 and 358.
        var leftEyeX = imageSize / 2f - eyeSpacing;
        var rightEyeX = imageSize / 2f + eyeSpacing;

        // Draw eyes
        var eyeColor = new Color(0, 0, 0, 0.9f);
        DrawFilledCircle(image, (int)leftEyeX, (int)eyeY, (int)eyeRadiusX, eyeColor);
        DrawFilledCircle(image, (int)rightEyeX, (int)eyeY, (int)eyeRadiusX, eyeColor);

        // Draw mouth
        var mouthRadius = imageSize * _mouthRadiusMultiplier;
        var mouthY = imageSize * _mouthYPosition;
        // The stroke thickness is 512 * 0.015 = 7.68, passed as 7.
        DrawSmile(image, imageSize / 2, (int)mouthY, (int)mouthRadius, (int)(imageSize * 0.015f));

        var texture = ImageTexture.CreateFromImage(image);
        return texture;
    }

    private void DrawFilledCircle(Image image, int centerX, int centerY, int radius, Color color)
    {
        var imageSize = image.GetWidth();
        // The bounding box is clamped to the image, and both axes use the width, so the image is
        // assumed square; the +1 keeps the row centerY + radius inside the exclusive bound.
        for (int y = Math.Max(0, centerY - radius); y < Math.Min(imageSize, centerY + radius + 1); y++)
        {
            for (int x = Math.Max(0, centerX - radius); x < Math.Min(imageSize, centerX + radius + 1); x++)
            {
                var dx = x - centerX;
                var dy = y - centerY;
                // Integer distance test; a radius of 0 still sets the center pixel.
                if (dx * dx + dy * dy <= radius * radius)
                {
                    image.SetPixel(x, y, color);
                }
            }
        }
    }

    private void DrawSmile(Image image, int centerX, int centerY, int radius, int thickness)
    {
        var imageSize = image.GetWidth();
        var mouthColor = new Color(0, 0, 0, 0.8f);

        // Draw smile arc (lower half of the circle, from 0.3 to π - 0.3 radians)
        for (float angle = 0.3f; angle < Mathf.Pi - 0.3f; angle += 0.02f)
        {
            // Sine is positive between 0.3 and π - 0.3, so every point lies below the center row,
            // and the ends curve upward into a smile. The shader's Y flip puts image row 0 at the
            // top of the face.
            var x = centerX + (int)(radius * Mathf.Cos(angle));
            var y = centerY + (int)(radius * Mathf.Sin(angle));

            // Draw thicker line for smile
            for (int dy = -thickness / 2; dy <= thickness / 2; dy++)
            {
                for (int dx = -thickness / 2; dx <= thickness / 2; dx++)
                {
                    var px = x + dx;
                    var py = y + dy;
                    // Pixels outside the image are skipped, so a mouth near the edge is clipped.
                    if (px >= 0 && px < imageSize && py >= 0 && py < imageSize)
                    {
                        image.SetPixel(px, py, mouthColor);
                    }
                }
            }
        }
    }

    public override void _Process(double delta)
    {
        base._Process(delta);
        UpdateBlinking(delta);
    }

    private void UpdateBlinking(double delta)
    {
        // Nothing animates until ApplyFaceToMesh has built the material.
        if (_faceMaterial == null) return;

        var currentTime = Time.GetTicksMsec() / 1000.0;

        // Check if it's time to blink
        if (_isBlinking)
        {
            // Animate blink
            _blinkProgress += (float)(_blinkDirection * delta * 6.0);
            
            // The value is clamped at 1 and reversed; the closed-eye texture is still drawn this
            // frame.
            if (_blinkProgress >= 1.0f)
            {
                // Reached closed state, start opening
                _blinkProgress = 1.0f;
                _blinkDirection = -1.0f;
            }
            else if (_blinkProgress <= 0.0f)
            {
                // Reached open state, end blink
                _blinkProgress = 0.0f;
                _blinkDirection = 1.0f;
                _isBlinking = false;
                // The next blink is timed from the end of this blink, not from its start.
                _nextBlinkTime = currentTime + GD.RandRange(3.0, 5.0);
            }

            // Create new texture with updated blink progress
            var faceTexture = CreateFaceTexture(_blinkProgress);
            // During a blink, a new 512x512 image and texture are built every frame.
            _faceMaterial.SetShaderParameter("face_texture", faceTexture);
        }
        else if (currentTime >= _nextBlinkTime)
        {
            // Start blinking
            _isBlinking = true;
            // Progress only starts moving on the next frame, so this frame keeps the current
            // texture.
            _blinkDirection = 1.0f;
        }
    }

    // Public methods for face customization
    public void SetEyeSpacing(float multiplier)
    {
        _eyeSpacingMultiplier = multiplier;
        if (_faceMaterial != null)
        {
            // Redrawing at the current blink progress keeps an ongoing blink consistent.
            var texture = CreateFaceTexture(_blinkProgress);
            _faceMaterial.SetShaderParameter("face_texture", texture);
        }
    }

    public void SetEyeSize(float multiplier)
    {
        _eyeSizeMultiplier = multiplier;
        if (_faceMaterial != null)
        {
            var texture = CreateFaceTexture(_blinkProgress);
            _faceMaterial.SetShaderParameter("face_texture", texture);
        }
    }

    public void SetMouthSize(float multiplier)
    {
        _mouthRadiusMultiplier = multiplier;
        if (_faceMaterial != null)
        {
            var texture = CreateFaceTexture(_blinkProgress);
            _faceMaterial.SetShaderParameter("face_texture", texture);
        }
    }

    public void SetEyePosition(float yPosition)  // 0-1, higher = lower on face
    {
        _eyeYPosition = yPosition;
        if (_faceMaterial != null)
        {
            var texture = CreateFaceTexture(_blinkProgress);
            _faceMaterial.SetShaderParameter("face_texture", texture);
        }
    }

    public void SetMouthPosition(float yPosition)  // 0-1, higher = lower on face
    {
        _mouthYPosition = yPosition;
        if (_faceMaterial != null)
        {
            var texture = CreateFaceTexture(_blinkProgress);
            _faceMaterial.SetShaderParameter("face_texture", texture);
        }
    }

    public void SetBaseColor(Color color)
    {
        _baseColor = color;
        if (_faceMaterial != null)
        {
            // Only the shader uniform changes here, so the face texture is not rebuilt.
            _faceMaterial.SetShaderParameter("base_color", color);
        }
    }
}
