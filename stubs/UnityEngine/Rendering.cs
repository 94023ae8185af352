// Stand-in for UnityEngine's textures, meshes, renderers, cameras, lights and render globals. Nothing is drawn:
// Render and Blit do nothing, but every value set is held and read back.
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        // Rows run from the bottom up, as Unity keeps them.
        private Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height;
            pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        /// <summary>
        /// Does nothing here, since pixels are read straight from the array, while in Unity it
        /// uploads the changes to the GPU.
        /// </summary>
        public void Apply() { }
        /// <summary>
        /// Coordinates outside the texture are always clamped here, whatever wrapMode holds, while
        /// Unity repeats them under Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];

        // Decodes a PNG (or any format stb reads) and takes its size; false when the data does not decode.
        public bool LoadImage(byte[] data)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch { return false; }
            width = image.Width; height = image.Height;
            pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int at = ((height - 1 - y) * width + x) * 4;
                    pixels[y * width + x] = new Color32(image.Data[at], image.Data[at + 1], image.Data[at + 2], image.Data[at + 3]);
                }
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// Keeps only the texture here and drops the rect, pivot and pixels per unit, while Unity's
        /// sprite holds them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture };
    }

    public sealed class Material : Object { }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        protected virtual Mesh Shape => GetComponent<MeshFilter>()?.sharedMesh;

        // The world-aligned box around the mesh's box as placed in the world.
        public Bounds bounds
        {
            get
            {
                var box = Shape != null ? Shape.bounds : new Bounds(Vector3.zero, Vector3.zero);
                var world = transform.localToWorldMatrix;
                var result = new Bounds(world.MultiplyPoint3x4(box.center), Vector3.zero);
                for (int c = 0; c < 8; c++)
                    result.Encapsulate(world.MultiplyPoint3x4(box.center + Vector3.Scale(box.extents,
                        new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1))));
                return result;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        protected override Mesh Shape => sharedMesh;
    }

    public struct LOD
    {
        public Renderer[] renderers;
    }

    public sealed class LODGroup : Component
    {
        private LOD[] lods = new LOD[0];
        /// <summary>
        /// Always an empty array in this stub, unlike Unity, which returns the levels set on the
        /// group.
        /// </summary>
        public LOD[] GetLODs() => lods;
    }

    public sealed class Camera : Behaviour
    {
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public RenderTexture targetTexture { get; set; }
        public void Render() { }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public int cullingMask { get; set; } = -1;
        public LightShadows shadows { get; set; }
    }

    public sealed class RenderTexture : Texture
    {
        private bool created;
        public int antiAliasing { get; set; } = 1;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
        public bool Create() => created = true;
        public bool IsCreated() => created && !destroyed;
        public void Release() => created = false;

        /// <summary>
        /// Makes a new texture on every call, while Unity reuses pooled ones. Releasing one here
        /// only marks it as not created.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing)
        {
            var rt = new RenderTexture(width, height, depth, format) { antiAliasing = antiAliasing };
            rt.Create();
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp) => temp.Release();
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public static class Shader
    {
        private static readonly List<string> ids = new List<string>();
        private static readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        private static readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        private static readonly Dictionary<int, float> floats = new Dictionary<int, float>();

        public static int PropertyToID(string name)
        {
            if (!ids.Contains(name)) ids.Add(name);
            return ids.IndexOf(name);
        }
        public static Vector4 GetGlobalVector(int id) => vectors.TryGetValue(id, out var v) ? v : default;
        public static void SetGlobalVector(int id, Vector4 value) => vectors[id] = value;
        public static Color GetGlobalColor(int id) => colors.TryGetValue(id, out var v) ? v : default;
        public static void SetGlobalColor(int id, Color value) => colors[id] = value;
        public static float GetGlobalFloat(int id) => floats.TryGetValue(id, out var v) ? v : 0f;
        public static void SetGlobalFloat(int id, float value) => floats[id] = value;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; } = true;
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f);
    }

    public static class LayerMask
    {
        // Unity's built-in layers; the others are free until a game names them.
        internal static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public Camera worldCamera { get; set; }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox, Trilight, Flat = 3 }
    public enum ShadowCastingMode { Off, On }
}
