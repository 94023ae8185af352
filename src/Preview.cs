using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace BuildMenu;

// A 3D preview of the selected piece, off in a corner of our own scene so the game has no clone of its
// own to run: no scripts, no colliders, no particles, only the meshes. Two render textures, because
// there are two audiences for the same model: one that spins under the selection, and one that sits in
// a cell for as long as the cell shows its piece.
internal static class Preview {
    /// <summary>
    /// Far below the world, so the camera, which sees only the model's layer, has nothing else near
    /// it either.
    /// </summary>
    private static readonly Vector3 Place = new Vector3(0f, -20000f, 0f);
    private static int layer = -1;
    private static readonly Dictionary<int, (Vector3 Center, float Radius)> spheres = [];

    private static readonly int sunDir = Shader.PropertyToID("_SunDir");
    private static readonly int sunColor = Shader.PropertyToID("_SunColor");
    private static readonly int ambientColor = Shader.PropertyToID("_AmbientColor");
    private static readonly int wet = Shader.PropertyToID("_Wet");
    private static readonly Color Key = new Color(0.9f, 0.87f, 0.82f);
    private static readonly Color Ambient = new Color(0.46f, 0.46f, 0.48f);

    private static GameObject rig, model;
    private static Camera cam;
    private static Light light, fill;
    private static RenderTexture live;
    private static string shown;

    private static float yaw, sinceDrawn;

    public static RenderTexture Texture => live;

    // The layer the game leaves empty for users. Found once by scanning down from the top.
    private static int Layer() {
        // Looked up once: -1 means not yet found, and every later call returns the same layer.
        if (layer >= 0) {
            return layer;
        }
        // Layers 0 to 7 are Unity's built-in ones, so only 8 to 31 are tried. If all of these are
        // named, 31 is used anyway.
        for (int i = 31; i >= 8; i--) {
            if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) {
                return layer = i;
            }
        }
        return layer = 31;
    }

    private static void Setup() {
        // Built once. The rig outlives scene loads, and Clear is the only thing that takes it
        // down.
        if (rig != null) {
            return;
        }
        rig = new GameObject("BuildMenu preview");
        Object.DontDestroyOnLoad(rig);
        rig.transform.position = Place;

        GameObject eye = new GameObject("camera");
        eye.transform.SetParent(rig.transform, false);
        cam = eye.AddComponent<Camera>();
        cam.enabled = false; // rendered by hand, once per shot
        cam.cullingMask = 1 << Layer(); // this camera sees the model and nothing else
        cam.clearFlags = CameraClearFlags.SolidColor;
        // Zero alpha, so the texture is see-through around the model.
        cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
        cam.fieldOfView = 28f;
        cam.nearClipPlane = 0.05f;
        cam.farClipPlane = 200f;
        cam.allowHDR = false;
        cam.allowMSAA = true;
        cam.useOcclusionCulling = false;

        // A key and a fill: the model on its own, in no particular weather. The rotation is corrected
        // onto the camera at draw time, so the light keeps its angle to the camera wherever it looks from.
        GameObject keyLight = new GameObject("light");
        keyLight.transform.SetParent(rig.transform, false);
        keyLight.transform.rotation = Quaternion.Euler(40f, -35f, 0f);
        light = keyLight.AddComponent<Light>();
        light.type = LightType.Directional;
        light.intensity = 1.1f;
        light.color = new Color(1.00f, 0.95f, 0.88f);
        light.cullingMask = 1 << Layer();
        light.shadows = LightShadows.None;
        // Both lights stay off except inside Render, and even then they reach only the preview
        // layer.
        light.enabled = false;

        GameObject fillLight = new GameObject("fill");
        fillLight.transform.SetParent(rig.transform, false);
        fillLight.transform.rotation = Quaternion.Euler(20f, 150f, 0f);
        fill = fillLight.AddComponent<Light>();
        fill.type = LightType.Directional;
        fill.intensity = 0.45f;
        fill.color = new Color(0.75f, 0.82f, 1.00f);
        fill.cullingMask = 1 << Layer();
        fill.shadows = LightShadows.None;
        fill.enabled = false;
    }

    // A prefab copied as bare meshes: no collider, no script, no shadows. What it shows is LOD0,
    // without the worn, broken and wet meshes WearNTear switches between.
    private static GameObject Copy(GameObject prefab) {
        // Layer is not inherited, so the holder and every part are set to it one by one.
        GameObject holder = new GameObject("model " + prefab.name) { layer = Layer() };
        holder.transform.SetParent(rig.transform, false);
        HashSet<Transform> skip = new HashSet<Transform>();
        WearNTear wnt = prefab.GetComponent<WearNTear>();
        if (wnt != null) {
            foreach (GameObject extra in new[] { wnt.m_worn, wnt.m_broken, wnt.m_wet }) {
                // A state mesh that is also m_new is kept, or the normal look would vanish with
                // the worn one.
                if (extra != null && extra != wnt.m_new) {
                    skip.Add(extra.transform);
                }
            }
        }
        foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true)) {
            LOD[] lods = group.GetLODs();
            for (int i = 1; i < lods.Length; i++) {
                foreach (Renderer r in lods[i].renderers) {
                    // A renderer that LOD0 also uses stays.
                    if (r != null && !lods[0].renderers.Contains(r)) {
                        skip.Add(r.transform); // only in the lower levels of detail
                    }
                }
            }
        }
        // Each part's matrix is taken relative to the prefab root, so the copy looks the same
        // wherever the prefab sits.
        Matrix4x4 worldToLocal = prefab.transform.worldToLocalMatrix;
        foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true)) {
            // Particles, lines, trails and other renderers are left out.
            if (!(r is MeshRenderer or SkinnedMeshRenderer)) {
                continue;
            }
            // activeSelf is checked up to the root by hand, because a prefab asset may itself be
            // inactive, and activeInHierarchy would then call everything off.
            if (!r.enabled || !On(r.transform, prefab.transform) || Skipped(r.transform, skip)) {
                continue;
            }
            // A skinned mesh is drawn as a plain static mesh, unanimated.
            Mesh mesh = r is SkinnedMeshRenderer s ? s.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) {
                continue;
            }
            GameObject part = new GameObject(r.name) { layer = Layer() };
            part.transform.SetParent(holder.transform, false);
            Matrix4x4 matrix = worldToLocal * r.transform.localToWorldMatrix;
            part.transform.localPosition = matrix.GetColumn(3);
            part.transform.localRotation = matrix.rotation;
            part.transform.localScale = matrix.lossyScale;
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer partRenderer = part.AddComponent<MeshRenderer>();
            // The same material assets, so nothing is instantiated per copy.
            partRenderer.sharedMaterials = r.sharedMaterials;
            partRenderer.shadowCastingMode = ShadowCastingMode.Off;
            partRenderer.receiveShadows = false;
        }
        return holder;
    }

    // Whether every object from t up to root is switched on by its own flag.
    private static bool On(Transform t, Transform root) {
        for (; t != null; t = t.parent) {
            if (!t.gameObject.activeSelf) {
                return false;
            }
            // Stops at the root, so whatever the prefab hangs under does not count.
            if (t == root) {
                break;
            }
        }
        return true;
    }

    private static bool Skipped(Transform t, HashSet<Transform> skip) {
        // Marking a transform hides its whole subtree, since every ancestor is checked.
        for (; t != null; t = t.parent) {
            if (skip.Contains(t)) {
                return true;
            }
        }
        return false;
    }

    // The copy's own bounding sphere, in its own un-spun frame: computed once and cached, so the spin
    // does not walk every renderer's bounds each frame.
    private static (Vector3 Center, float Radius) Sphere(GameObject root) {
        int key = root.GetInstanceID();
        if (spheres.TryGetValue(key, out var hit)) {
            return hit;
        }
        // Renderer bounds are world-aligned boxes, so the spin is taken off while measuring.
        // Otherwise the cached sphere would depend on the angle at the first call.
        Quaternion spun = root.transform.localRotation;
        root.transform.localRotation = Quaternion.identity;
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>();
        // The first renderer's box is the starting point, so the root's position is not pulled in.
        // A copy with no renderers gets a 0.2 box at the root.
        Bounds bounds = renderers.Length > 0 ? renderers[0].bounds : new Bounds(root.transform.position, Vector3.one * 0.2f);
        foreach (Renderer r in renderers) {
            bounds.Encapsulate(r.bounds);
        }
        root.transform.localRotation = spun;
        // The center is kept in the copy's local frame, so it follows the spin. Extents (1, 2,
        // 0.5) give a radius of sqrt(5.25), about 2.29, with 0.1 as the floor. Entries are keyed
        // by instance id and removed when their copy is destroyed.
        return spheres[key] = (root.transform.InverseTransformPoint(bounds.center), Mathf.Max(bounds.extents.magnitude, 0.1f));
    }

    // The whole piece in the middle, seen from a little above, turned by the given angle, framed from
    // the bounding sphere of the copy, with a margin past the sphere on both clip planes.
    private static void Frame(GameObject root, float turn) {
        (Vector3 center, float radius) = Sphere(root);
        root.transform.localRotation = Quaternion.Euler(0f, turn, 0f);
        Vector3 aim = root.transform.TransformPoint(center);

        // Far enough to hold the sphere in the field of view, done in radians.
        float distance = radius / Mathf.Sin(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 0.85f;
        // Rotating back by 18° about X and 180° about Y gives (0, 0.31, 0.95). The camera sits on
        // the +Z side, 18° above the aim, looking down.
        Vector3 outward = Quaternion.Euler(18f, 180f, 0f) * Vector3.back;
        cam.transform.position = aim + outward * distance;
        cam.transform.LookAt(aim);
        // For a radius of 1, near is 2.01 and far 5.01: half a radius of room beyond the sphere on
        // each side.
        cam.nearClipPlane = Mathf.Max(0.02f, distance - radius * 1.5f);
        cam.farClipPlane = distance + radius * 1.5f;
    }

    public static void Show(Piece piece) {
        if (piece == null) {
            Hide();
            return;
        }
        Setup();
        if (live == null) {
            live = new RenderTexture(320, 320, 24, RenderTextureFormat.ARGB32) { antiAliasing = 2, name = "BuildMenu preview" };
            live.Create();
        }
        // A copy is rebuilt only for a new piece name or a destroyed copy. Showing the same piece
        // again keeps its copy and its angle.
        if (shown != piece.gameObject.name || model == null) {
            if (model != null) {
                // The sphere entry goes first, so the dictionary holds only copies that still
                // exist. Immediate, so the old copy is not drawn beside the new one this frame.
                spheres.Remove(model.GetInstanceID());
                Object.DestroyImmediate(model);
            }
            model = Copy(piece.gameObject);
            shown = piece.gameObject.name;
            yaw = -30f; // a corner toward the three-quarter view the cells show
        }
        model.SetActive(true);
        // Anything at or above 1/24 makes the next Update draw.
        sinceDrawn = 1f; // first frame drawn promptly however long the last update left
    }

    public static void Hide() {
        if (model != null) {
            model.SetActive(false);
        }
    }

    public static void Update(float dt) {
        if (model == null || !model.activeSelf || cam == null) {
            return;
        }
        // The angle grows every frame, drawn or not, so the spin speed does not depend on the draw
        // rate. At 24°/s a full turn takes 15 s.
        yaw += dt * 24f;
        if ((sinceDrawn += dt) < 1f / 24f) {
            return; // a swatch this size has nothing more to tell at sixty
        }
        // Reset rather than reduced: leftover time is dropped, not carried into the next interval.
        sinceDrawn = 0f;
        Frame(model, yaw);
        Render(live);
    }

    // One picture from wherever the camera sits, with the key and fill held steady against it. Fog,
    // ambient light and the shader globals for sun, ambient and wetness are set for the shot and put
    // back as they were found, so a cell does not sit in the weather's haze.
    private static void Render(RenderTexture target) {
        // The key is turned with the camera, so every shot is lit from the same side of the
        // picture.
        Quaternion keyRotation = cam.transform.rotation * Quaternion.Euler(30f, -35f, 0f);
        if (light != null) {
            light.transform.rotation = keyRotation;
        }
        if (fill != null) {
            fill.transform.rotation = cam.transform.rotation * Quaternion.Euler(10f, 145f, 0f);
        }
        bool fog = RenderSettings.fog;
        AmbientMode mode = RenderSettings.ambientMode;
        Color ambient = RenderSettings.ambientLight;
        Vector4 sunWas = Shader.GetGlobalVector(sunDir);
        Color sunWasColor = Shader.GetGlobalColor(sunColor);
        Color ambientWasColor = Shader.GetGlobalColor(ambientColor);
        float wetWas = Shader.GetGlobalFloat(wet);
        RenderSettings.fog = false;
        RenderSettings.ambientMode = AmbientMode.Flat;
        RenderSettings.ambientLight = Ambient; // for what the key and fill leave dark
        // The shader sun points from the model toward the key light, so shaders that read it agree
        // with the real light.
        Shader.SetGlobalVector(sunDir, -(keyRotation * Vector3.forward));
        Shader.SetGlobalColor(sunColor, Key);
        Shader.SetGlobalColor(ambientColor, Ambient);
        Shader.SetGlobalFloat(wet, 0f); // dry, whatever the weather did
        // Whatever Render throws, the finally puts the lights, fog, ambient and globals back and
        // frees the target.
        try {
            if (light != null) {
                light.enabled = true;
            }
            if (fill != null) {
                fill.enabled = true;
            }
            cam.targetTexture = target;
            cam.Render();
        } finally {
            if (light != null) {
                light.enabled = false;
            }
            if (fill != null) {
                fill.enabled = false;
            }
            RenderSettings.fog = fog;
            RenderSettings.ambientMode = mode;
            RenderSettings.ambientLight = ambient;
            Shader.SetGlobalVector(sunDir, sunWas);
            Shader.SetGlobalColor(sunColor, sunWasColor);
            Shader.SetGlobalColor(ambientColor, ambientWasColor);
            Shader.SetGlobalFloat(wet, wetWas);
            cam.targetTexture = null;
        }
    }

    // Stills: one render texture per piece name, taken on request and handed back by name afterwards;
    // at most MaxStills of them stay, least used first, to keep the corner from growing for the whole
    // session.
    private const int MaxStills = 512;
    private static readonly Dictionary<string, RenderTexture> stills = [];
    private static readonly LinkedList<string> used = [];

    // Already taken, or nothing at all. Asking counts as use, which keeps the pruning below from
    // freeing it the next time a piece is taken.
    public static Texture Cached(Piece piece) {
        string key = piece.gameObject.name;
        // A texture that is missing, destroyed or has lost its contents counts as not taken, and
        // the caller retakes it.
        if (!stills.TryGetValue(key, out RenderTexture still) || still == null || !still.IsCreated()) {
            return null;
        }
        used.Remove(key);
        used.AddFirst(key);
        return still;
    }

    public static Texture Still(Piece piece, int size) {
        if (Cached(piece) is Texture wanted) {
            return wanted;
        }
        Setup();
        string key = piece.gameObject.name;
        Drop(key); // a still that lost its contents is freed and leaves the use list before it is retaken
        RenderTexture still = new RenderTexture(size, size, 0, RenderTextureFormat.ARGB32) { name = "BuildMenu still " + key };
        still.Create();
        // The temporary carries 24-bit depth and 4x multisampling. The kept still has no depth, to
        // save memory per cell.
        RenderTexture temp = RenderTexture.GetTemporary(size, size, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default, 4);
        // Remembered so the live copy returns exactly as it was.
        bool was = model != null && model.activeSelf;
        if (model != null) {
            model.SetActive(false); // nothing of the live spinning copy should show up in the still
        }
        GameObject copy = Copy(piece.gameObject); // its own copy: the spinning one may be on screen while this is being taken
        try {
            Frame(copy, -30f);
            Render(temp);
            Graphics.Blit(temp, still); // the temporary has depth and multisampling; the still has neither
        } finally {
            spheres.Remove(copy.GetInstanceID());
            // Immediate, because Destroy waits for the end of the frame. Another still taken in
            // the same frame would otherwise render both copies.
            Object.DestroyImmediate(copy);
            RenderTexture.ReleaseTemporary(temp);
            if (model != null) {
                model.SetActive(was);
            }
        }

        stills[key] = still;
        used.AddFirst(key);
        // The tail is the still asked for least recently. The 513th still pushes out that one.
        while (stills.Count > MaxStills) {
            Drop(used.Last.Value);
        }
        return still;
    }

    private static void Drop(string name) {
        used.Remove(name);
        if (stills.TryGetValue(name, out RenderTexture still) && still != null) {
            still.Release();
            // Release frees the GPU memory at once. Destroy then removes the object.
            Object.Destroy(still);
        }
        stills.Remove(name);
    }

    public static int StillCount => stills.Count;

    public static void ClearStills() {
        // Copied first, because Drop removes keys from the dictionary being walked.
        foreach (string name in stills.Keys.ToList()) {
            Drop(name);
        }
    }

    public static void Clear() {
        ClearStills();
        if (rig != null) {
            // The camera, lights and both kinds of copy are children of the rig and go with it.
            Object.Destroy(rig);
        }
        if (live != null) {
            live.Release();
            Object.Destroy(live);
        }
        rig = null;
        model = null;
        cam = null;
        live = null;
        shown = null;
    }
}
