// A plain stand-in for the Godot engine's C# API: Image, held as RGBA floats.
using System;

namespace Godot
{
    public partial class Image : Resource
    {
        public enum Format { L8 = 0, La8 = 1, R8 = 2, Rg8 = 3, Rgb8 = 4, Rgba8 = 5, Rgbaf = 11 }
        public enum Interpolation { Nearest, Bilinear, Cubic, Trilinear, Lanczos }
        private int _w, _h;
        private Color[] _px = Array.Empty<Color>();
        private Format _format = Format.Rgba8;

        public static Image Create(int width, int height, bool useMipmaps, Format format) => CreateEmpty(width, height, useMipmaps, format);
        public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format)
        {
            var img = new Image { _w = width, _h = height, _format = format, _px = new Color[width * height] };
            for (int i = 0; i < img._px.Length; i++) img._px[i] = new Color(0, 0, 0, format == Format.Rgba8 || format == Format.La8 ? 0 : 1);
            return img;
        }
        public int GetWidth() => _w;
        public int GetHeight() => _h;
        public Vector2I GetSize() => new(_w, _h);
        public Format GetFormat() => _format;
        public bool IsEmpty() => _w == 0 || _h == 0;
        public Color GetPixel(int x, int y) => _px[y * _w + x];
        public void SetPixel(int x, int y, Color color) => _px[y * _w + x] = Store(color);
        private Color Store(Color c) => _format switch
        {
            Format.L8 or Format.R8 => new Color(Lum(c), Lum(c), Lum(c), 1),
            Format.Rgb8 => new Color(c.R, c.G, c.B, 1),
            _ => c,
        };
        private static float Lum(Color c) => _format8(c.R * 0.299f + c.G * 0.587f + c.B * 0.114f);
        private static float _format8(float v) => MathF.Round(Math.Clamp(v, 0f, 1f) * 255f) / 255f;
        public void Fill(Color color) { var c = Store(color); for (int i = 0; i < _px.Length; i++) _px[i] = c; }
        public void Convert(Format format)
        {
            _format = format;
            for (int i = 0; i < _px.Length; i++) _px[i] = Store(_px[i]);
        }
        public Image GetRegion(Rect2I region)
        {
            var img = CreateEmpty(region.Size.X, region.Size.Y, false, _format);
            for (int y = 0; y < region.Size.Y; y++)
                for (int x = 0; x < region.Size.X; x++)
                {
                    int sx = x + region.Position.X, sy = y + region.Position.Y;
                    if (sx >= 0 && sy >= 0 && sx < _w && sy < _h) img._px[y * img._w + x] = _px[sy * _w + sx];
                }
            return img;
        }
        public void Resize(int width, int height, Interpolation interpolation = Interpolation.Bilinear)
        {
            if (_w == 0 || _h == 0) { _w = width; _h = height; _px = new Color[width * height]; return; }
            var dst = new Color[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    float fx = (x + 0.5f) * _w / width - 0.5f, fy = (y + 0.5f) * _h / height - 0.5f;
                    if (interpolation == Interpolation.Nearest) { dst[y * width + x] = _px[Math.Clamp((int)MathF.Round(fy), 0, _h - 1) * _w + Math.Clamp((int)MathF.Round(fx), 0, _w - 1)]; continue; }
                    int x0 = Math.Clamp((int)MathF.Floor(fx), 0, _w - 1), y0 = Math.Clamp((int)MathF.Floor(fy), 0, _h - 1);
                    int x1 = Math.Min(x0 + 1, _w - 1), y1 = Math.Min(y0 + 1, _h - 1);
                    float tx = Math.Clamp(fx - x0, 0, 1), ty = Math.Clamp(fy - y0, 0, 1);
                    var top = _px[y0 * _w + x0].Lerp(_px[y0 * _w + x1], tx);
                    var bottom = _px[y1 * _w + x0].Lerp(_px[y1 * _w + x1], tx);
                    dst[y * width + x] = top.Lerp(bottom, ty);
                }
            _w = width; _h = height; _px = dst;
        }
        public void FlipX() { for (int y = 0; y < _h; y++) Array.Reverse(_px, y * _w, _w); }
        public void FlipY() { var dst = new Color[_px.Length]; for (int y = 0; y < _h; y++) Array.Copy(_px, y * _w, dst, (_h - 1 - y) * _w, _w); _px = dst; }
        public Image Duplicate() => new() { _w = _w, _h = _h, _format = _format, _px = (Color[])_px.Clone() };

        public byte[] GetData()
        {
            var data = new byte[_w * _h * 4];
            for (int i = 0; i < _px.Length; i++)
            {
                data[i * 4] = B(_px[i].R); data[i * 4 + 1] = B(_px[i].G); data[i * 4 + 2] = B(_px[i].B); data[i * 4 + 3] = B(_px[i].A);
            }
            return data;
        }
        /// <summary>Reads a PNG or JPEG file into an image (StbImageSharp does the decoding).</summary>
        public static Image LoadFromFile(string path)
        {
            string p = ProjectSettings.GlobalizePath(path);
            if (!System.IO.File.Exists(p)) { GD.PrintErr($"ERROR: Can't open file '{path}'."); return null; }
            try
            {
                using var s = System.IO.File.OpenRead(p);
                var r = StbImageSharp.ImageResult.FromStream(s, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                return FromRgba(r.Width, r.Height, r.Data);
            }
            catch (Exception e) { GD.PrintErr($"ERROR: Can't load image '{path}': {e.Message}"); return null; }
        }
        public Error Load(string path) { var img = LoadFromFile(path); if (img == null) return Error.FileCantOpen; _w = img._w; _h = img._h; _px = img._px; _format = img._format; return Error.Ok; }
        /// <summary>Writes the image as PNG (StbImageWriteSharp does the encoding).</summary>
        public Error SavePng(string path)
        {
            try
            {
                using var s = System.IO.File.Create(ProjectSettings.GlobalizePath(path));
                new StbImageWriteSharp.ImageWriter().WritePng(GetData(), _w, _h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, s);
                return Error.Ok;
            }
            catch (Exception) { return Error.FileCantWrite; }
        }
        internal static byte B(float v) => (byte)MathF.Round(Math.Clamp(v, 0f, 1f) * 255f);
        internal static Image FromRgba(int w, int h, byte[] rgba)
        {
            var img = CreateEmpty(w, h, false, Format.Rgba8);
            for (int i = 0; i < w * h; i++) img._px[i] = new Color(rgba[i * 4] / 255f, rgba[i * 4 + 1] / 255f, rgba[i * 4 + 2] / 255f, rgba[i * 4 + 3] / 255f);
            return img;
        }
    }
}
