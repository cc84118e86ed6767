// Stand-in for Unity's scene components: transforms with position, rotation and scale, rect
// transforms, renderers, materials, textures, audio, cameras, lights, colliders, the animator and
// asset bundles. Nothing is drawn or played; the components keep the state callers set and read.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Transform
    {
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, l = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x != 0 ? l.x / s.x : 0, s.y != 0 ? l.y / s.y : 0, s.z != 0 ? l.z / s.z : 0);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
        /// <summary>
        /// LookAt has an empty body here, so the rotation stays unchanged, whereas Unity turns the
        /// transform so its forward axis points at the target.
        /// </summary>
        public void LookAt(Vector3 target) { }
        public void Rotate(Vector3 euler) => localRotation = localRotation * Quaternion.Euler(euler);
    }

    /// <summary>A rect transform; its rect is worked out from the anchors, size and the parent's rect.</summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 anchoredPosition { get => localPosition; set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
        public Rect rect
        {
            get
            {
                // A root canvas covers the screen.
                if (!(parent is RectTransform) && GetComponent<Canvas>() != null)
                    return new Rect(-Vector2.Scale(new Vector2(Screen.width, Screen.height), pivot), new Vector2(Screen.width, Screen.height));
                Vector2 parentSize = parent is RectTransform p ? p.rect.size : new Vector2(1920, 1080);
                Vector2 size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-Vector2.Scale(size, pivot), size);
            }
        }
        public enum Axis { Horizontal, Vertical }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parentSize = parent is RectTransform p ? p.rect.size : new Vector2(1920, 1080);
            Vector2 s = sizeDelta;
            int i = (int)axis;
            s[i] = size - parentSize[i] * (anchorMax[i] - anchorMin[i]);
            sizeDelta = s;
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }

    public class SerializeField : Attribute { }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { ARGB32 = 5, RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point }
    public enum HumanBodyBones { Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand, LeftToes, RightToes,
        LeftThumbProximal = 24, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal, LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal,
        LeftRingProximal, LeftRingIntermediate, LeftRingDistal, LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal, RightThumbProximal, RightThumbIntermediate, RightThumbDistal,
        RightIndexProximal, RightIndexIntermediate, RightIndexDistal, RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal, UpperChest = 54, LastBone = 55 }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here, whereas Unity's Shader.Find returns null when no
        /// shader of that name is found.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; name = source.name; color = source.color; mainTexture = source.mainTexture; foreach (var kv in source.values) values[kv.Key] = kv.Value; }
        public Shader shader { get; set; }
        /// <summary>
        /// Here color and mainTexture are kept apart from the named values, so SetColor("_Color")
        /// does not change color, whereas in Unity they address the material's main colour and main
        /// texture properties.
        /// </summary>
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; } = 2000;
        /// <summary>
        /// HasProperty is true only for values set on this material, and names and integer IDs are
        /// stored under separate keys, so SetFloat("_X") leaves HasProperty(PropertyToID("_X"))
        /// false; Unity checks the shader's properties and treats name and ID as the same property.
        /// </summary>
        public bool HasProperty(string n) => values.ContainsKey(n);
        public void SetColor(string n, Color c) => values[n] = c;
        public Color GetColor(string n) => values.TryGetValue(n, out object v) ? (Color)v : Color.white;
        public void SetFloat(string n, float f) => values[n] = f;
        public float GetFloat(string n) => values.TryGetValue(n, out object v) ? (float)v : 0f;
        public void SetTexture(string n, Texture t) => values[n] = t;
        public bool HasProperty(int id) => values.ContainsKey("#" + id);
        public void SetFloat(int id, float f) => values["#" + id] = f;
        public float GetFloat(int id) => values.TryGetValue("#" + id, out object v) ? (float)v : 0f;
        public void SetColor(int id, Color c) => values["#" + id] = c;
        public Color GetColor(int id) => values.TryGetValue("#" + id, out object v) ? (Color)v : Color.white;
        private readonly HashSet<string> keywords = new HashSet<string>();
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color[] pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        /// <summary>
        /// Each read gives a new 1x1 texture whose single pixel is the zeroed default Color,
        /// whereas Unity returns a shared texture that is white.
        /// </summary>
        public static Texture2D whiteTexture => new Texture2D(1, 1);
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        public void SetPixels(Color[] c) => pixels = (Color[])c.Clone();
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        /// <summary>Takes a PNG's size from its header; the pixels are not decoded, since nothing is drawn.</summary>
        public bool LoadImage(byte[] data)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // Only data that begins with the PNG signature is accepted here; Unity's LoadImage
            // also reads JPG data.
            if (data == null || data.Length < 24 || !signature.SequenceEqual(data.Take(8))) return false;
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            pixels = new Color[width * height];
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { }
        public int antiAliasing { get; set; } = 1;
        public bool Create() => true;
        public void Release() { }
        public bool IsCreated() => true;
        public static RenderTexture active { get; set; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, int meshType = 1, Vector4 border = default)
            => new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, border = border };
    }

    public class Font : Object { }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Bounds bounds { get; set; }
        public int vertexCount => vertices.Length;
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        public bool enabled { get; set; } = true;
        /// <summary>
        /// The renderer's own array is returned, and sharedMaterial is the same object, whereas
        /// Unity's material getter gives the renderer its own copy and leaves the shared material
        /// untouched.
        /// </summary>
        public Material material { get => _materials.FirstOrDefault(); set => _materials = new[] { value }; }
        public Material sharedMaterial { get => material; set => material = value; }
        public Material[] materials { get => _materials; set => _materials = value ?? new Material[0]; }
        public Material[] sharedMaterials { get => materials; set => materials = value; }
        /// <summary>
        /// The box is centred on the transform's position with the local size, ignoring
        /// localBounds.center, scale and rotation; Unity's world bounds apply the full transform.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, localBounds.size);
        public Bounds localBounds { get; set; }
        public UnityEngine.Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public uint renderingLayerMask { get; set; }
        public bool isVisible => enabled && gameObject.activeInHierarchy;
    }

    public class MeshRenderer : Renderer { }
    public class MeshFilter : Component { public Mesh mesh { get; set; } public Mesh sharedMesh { get => mesh; set => mesh = value; } }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        /// <summary>
        /// The shared mesh's vertices are taken unskinned, whereas Unity bakes the bones' current
        /// pose into the mesh.
        /// </summary>
        public void BakeMesh(Mesh mesh) { mesh.vertices = sharedMesh?.vertices ?? new Vector3[0]; mesh.RecalculateBounds(); }
    }

    public class AudioClip : Object
    {
        public float length { get; set; }
        public int frequency { get; set; } = 44100;
        public int samples { get; set; }
        public int channels { get; set; } = 1;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, length = (float)lengthSamples / frequency };
        /// <summary>
        /// The samples are discarded although true is returned, whereas Unity writes them into the
        /// clip.
        /// </summary>
        public bool SetData(float[] data, int offsetSamples) => true;
    }

    /// <summary>Plays nothing; the last clip asked for is kept, and <see cref="Played"/> tells the host.</summary>
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioSource : Behaviour
    {
        public static event Action<AudioSource, AudioClip> Played;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public float maxDistance { get; set; } = 500f;
        public float minDistance { get; set; } = 1f;
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public UnityEngine.Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying only goes false through Stop, even for a clip that does not loop, and
        /// PlayOneShot never sets it; in Unity it is true while a sound plays and false once it
        /// ends.
        /// </summary>
        public void Play() { isPlaying = clip != null; Played?.Invoke(this, clip); }
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip c, float volumeScale = 1f) => Played?.Invoke(this, c);
    }

    public class Camera : Behaviour
    {
        public static Camera main { get; set; }
        public RenderTexture targetTexture { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float orthographicSize { get; set; } = 5f;
        public bool orthographic { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public float aspect { get; set; } = 16f / 9f;
        public float depth { get; set; }
        public void Render() { }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public int cullingMask { get; set; } = -1;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.one);
    }
    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
        /// <summary>
        /// Only scale is applied to the size and rotation is ignored, whereas Unity's bounds
        /// enclose the rotated box.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(transform.lossyScale, size));
    }
    public class Rigidbody : Component { public bool isKinematic { get; set; } public bool useGravity { get; set; } = true; }

    public class AnimationClip : Object { public float length { get; set; } }
    public class RuntimeAnimatorController : Object { public AnimationClip[] animationClips { get; set; } = new AnimationClip[0]; }

    /// <summary>Keeps parameters, triggers and bone transforms; plays no animation.</summary>
    public class Animator : Behaviour
    {
        private readonly Dictionary<int, object> parameters = new Dictionary<int, object>();
        private readonly Dictionary<HumanBodyBones, Transform> bones = new Dictionary<HumanBodyBones, Transform>();
        public static int StringToHash(string name) { unchecked { int h = 17; foreach (char c in name) h = h * 31 + c; return h; } }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool isHuman => bones.Count > 0;
        public float speed { get; set; } = 1f;
        public void SetBoneTransform(HumanBodyBones bone, Transform t) => bones[bone] = t;
        public Transform GetBoneTransform(HumanBodyBones bone) => bones.TryGetValue(bone, out Transform t) ? t : null;
        public void SetBool(string n, bool v) => parameters[StringToHash(n)] = v;
        public void SetBool(int id, bool v) => parameters[id] = v;
        public bool GetBool(string n) => GetBool(StringToHash(n));
        public bool GetBool(int id) => parameters.TryGetValue(id, out object v) && v is bool b && b;
        public void SetFloat(string n, float v) => parameters[StringToHash(n)] = v;
        public void SetFloat(int id, float v) => parameters[id] = v;
        public float GetFloat(int id) => parameters.TryGetValue(id, out object v) && v is float f ? f : 0f;
        public void SetInteger(string n, int v) => parameters[StringToHash(n)] = v;
        public void SetInteger(int id, int v) => parameters[id] = v;
        public int GetInteger(int id) => parameters.TryGetValue(id, out object v) && v is int i ? i : 0;
        public void SetTrigger(string n) => parameters[StringToHash(n)] = true;
        public void SetTrigger(int id) => parameters[id] = true;
        public void ResetTrigger(string n) => parameters.Remove(StringToHash(n));
        public void ResetTrigger(int id) => parameters.Remove(id);
        private readonly Dictionary<int, float> layerWeights = new Dictionary<int, float>();
        public void SetLayerWeight(int layer, float weight) => layerWeights[layer] = weight;
        /// <summary>
        /// Every layer with no weight set gives 0, including the base layer, whose weight in Unity
        /// is always 1.
        /// </summary>
        public float GetLayerWeight(int layer) => layerWeights.TryGetValue(layer, out float w) ? w : 0f;
        public void Play(string state, int layer = -1, float normalizedTime = 0f) { }
        public void Rebind() { }
        public void Update(float deltaTime) { }
    }

    /// <summary>An asset bundle: the host registers the named assets a bundle path holds.</summary>
    public class AssetBundle : Object
    {
        public static readonly Dictionary<string, Dictionary<string, Object>> Files = new Dictionary<string, Dictionary<string, Object>>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, Object> assets;
        private static readonly List<AssetBundle> Loaded = new List<AssetBundle>();
        public static AssetBundle LoadFromFile(string path)
        {
            // Loading the same path twice gives a second bundle here, whereas Unity refuses to
            // load a bundle that is already loaded and returns null.
            if (!Files.TryGetValue(path, out var a) && !System.IO.File.Exists(path)) return null;
            var bundle = new AssetBundle { name = System.IO.Path.GetFileName(path), assets = a ?? new Dictionary<string, Object>() };
            Loaded.Add(bundle);
            return bundle;
        }
        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => Loaded.ToArray();
        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out Object o) ? o as T : null;
        public T[] LoadAllAssets<T>() where T : Object => assets.Values.OfType<T>().ToArray();
        public string[] GetAllAssetNames() => assets.Keys.ToArray();
        public void Unload(bool unloadAllLoadedObjects) => Loaded.Remove(this);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Object.FindObjectsOfType<T>(true).Concat(TMPro.TMP_FontAsset.Loaded.Where(f => f).OfType<T>()).ToArray();
        /// <summary>
        /// Always null, whereas Unity returns the asset stored at that path under a Resources
        /// folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
    }

    public static class Application
    {
        public static bool isFocused { get; set; } = true;
        public static bool isPlaying => true;
        /// <summary>
        /// A fixed string, whereas Unity returns the version set for the project.
        /// </summary>
        public static string version => "1.0";
        public static int targetFrameRate { get; set; } = -1;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Random
    {
        private static readonly System.Random rng = new System.Random();
        public static float value => (float)rng.NextDouble();
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
        public static Vector3 insideUnitSphere => new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)).normalized * value;
    }

    public static class Physics
    {
        /// <summary>
        /// No collider is ever hit here, whereas Unity tests the scene's colliders.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { hit = default; return false; }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => false;
    }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public struct RaycastHit { public Vector3 point; public Vector3 normal; public float distance; public Collider collider; public Transform transform => collider?.transform; }

    public static class LayerMask
    {
        public static int GetMask(params string[] layerNames) => layerNames.Aggregate(0, (m, n) => m | 1 << NameToLayer(n));
        /// <summary>
        /// Any name maps to some layer from 0 to 31 here, whereas Unity returns the layer index set
        /// for that name, or -1 when no such layer is defined.
        /// </summary>
        public static int NameToLayer(string layerName) => Math.Abs(layerName.GetHashCode()) % 32;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
