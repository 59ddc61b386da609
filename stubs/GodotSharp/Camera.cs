// A plain stand-in for the Godot engine's C# API: the camera server. A camera is a device, so the
// stand-in has one feed when CAMERA_FOLDER names a folder of images, and that feed's frame is the
// newest image in the folder; with no folder set there is no feed.
using System;
using System.IO;
using System.Linq;

namespace Godot
{
    public partial class CameraFeed : RefCounted
    {
        public enum FeedDataType { Noimage, Rgb, Ycbcr, YcbcrSep, External }
        internal readonly string Folder;
        private bool _active;
        internal CameraFeed(string folder) { Folder = folder; }
        public int GetId() => 1;
        public string GetName() => "Folder camera (" + Path.GetFileName(Folder.TrimEnd('/')) + ")";
        public bool IsActive() => _active;
        public void SetActive(bool active) => _active = active;
        public Collections.Array GetFormats() => new() { new Collections.Dictionary { ["width"] = 640, ["height"] = 480, ["pixel_format"] = "RGBA" } };
        public bool SetFormat(int index, Collections.Dictionary parameters) => index == 0;
        /// <summary>The newest image in the folder, or null when it holds none.</summary>
        internal Image Frame()
        {
            var newest = new DirectoryInfo(Folder).GetFiles()
                .Where(f => f.Extension.ToLowerInvariant() is ".png" or ".jpg" or ".jpeg")
                .OrderByDescending(f => f.LastWriteTimeUtc).ThenByDescending(f => f.Name).FirstOrDefault();
            return newest == null ? null : Image.LoadFromFile(newest.FullName);
        }
    }

    public static class CameraServer
    {
        public enum FeedImage { RgbaImage, YcbcrImage, YImage, CbcrImage }
        public static GodotObject Singleton { get; } = new();
        public static bool MonitoringFeeds { get; set; }
        private static CameraFeed Feed
        {
            get
            {
                string folder = System.Environment.GetEnvironmentVariable("CAMERA_FOLDER");
                return !string.IsNullOrEmpty(folder) && Directory.Exists(folder) ? new CameraFeed(folder) : null;
            }
        }
        public static int GetFeedCount() => Feed == null ? 0 : 1;
        public static CameraFeed GetFeed(int index) => index == 0 ? Feed : null;
        public static Collections.Array<CameraFeed> Feeds() => new(Feed == null ? Array.Empty<CameraFeed>() : new[] { Feed });
    }

    public partial class CameraTexture : Texture2D
    {
        public int CameraFeedId { get; set; }
        public CameraServer.FeedImage WhichFeed { get; set; }
        public bool CameraIsActive { get; set; } = true;
        public override Image GetImage() => CameraFeedId == 1 ? CameraServer.GetFeed(0)?.Frame() : null;
    }
}
