// Stand-in for Unity's rendering types: shaders, materials, meshes, renderers, lights, cameras and animators.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        // The shaders the game has loaded, with the properties each one reads.
        private static readonly Dictionary<string, Shader> Loaded = new[]
        {
            new Shader("HDRP/Lit", "_BaseColor", "_BaseColorMap", "_Smoothness"),
            new Shader("HDRP/Unlit", "_UnlitColor"),
            new Shader("Standard", "_Color", "_MainTex"),
            new Shader("Unlit/Color", "_Color"),
        }.ToDictionary(s => s.name);

        internal readonly string[] properties;

        private Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = properties;
            persistent = true;
        }

        /// <summary>
        /// Unity answers this according to the graphics hardware; this version always returns true.
        /// </summary>
        public bool isSupported => true;

        public static Shader Find(string name) => Loaded.TryGetValue(name, out var shader) ? shader : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new();
        public Shader shader;
        public Color color = Color.white;
        public Texture mainTexture;
        public int renderQueue = 2000;

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            color = source.color;
            mainTexture = source.mainTexture;
            renderQueue = source.renderQueue;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
        }

        public bool HasProperty(string property) => shader != null && shader.properties.Contains(property);

        /// <summary>
        /// Unity's color and mainTexture read and write the shader's main color and texture
        /// properties, but here those fields and the values set by SetColor or SetTexture are kept
        /// apart.
        /// </summary>
        public void SetColor(string property, Color value) => values[property] = value;

        public void SetTexture(string property, Texture value) => values[property] = value;

        public void SetFloat(string property, float value) => values[property] = value;
    }

    public class Sprite : Object
    {
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        /// <summary>
        /// Unity recalculates bounds when triangles are assigned; these are plain fields, so bounds
        /// changes only through RecalculateBounds or direct assignment.
        /// </summary>
        public int[] triangles = new int[0];
        public Bounds bounds;

        internal static Mesh Box(Vector3 size) => new() { name = "Box", bounds = new Bounds(Vector3.zero, size) };

        public void RecalculateBounds()
        {
            if (vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            bounds = new Bounds(vertices[0], Vector3.zero);
            foreach (var vertex in vertices) bounds.Encapsulate(vertex);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public bool forceRenderingOff;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public Material[] sharedMaterials = new Material[0];

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        // As in the engine, the first read makes this renderer its own copy of the shared material.
        private bool ownMaterial;

        public Material material
        {
            get
            {
                // Unity adds " (Instance)" to the copy's name; this copy keeps the source
                // material's name.
                if (!ownMaterial && sharedMaterial != null) sharedMaterial = new Material(sharedMaterial);
                ownMaterial = true;
                return sharedMaterial;
            }
        }

        protected virtual Mesh DrawnMesh => GetComponent<MeshFilter>()?.sharedMesh;

        // The world-space box around the drawn mesh.
        public Bounds bounds
        {
            get
            {
                var mesh = DrawnMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                return transform.BoxToWorld(mesh.bounds.center, mesh.bounds.extents);
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;

        protected override Mesh DrawnMesh => sharedMesh;
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float range = 10f;
        public float spotAngle = 30f;
        public float intensity = 1f;
    }

    public class Camera : Behaviour
    {
        // The first enabled camera tagged MainCamera, as the engine finds it.
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, object> parameters = new();
        public float speed = 1f;

        public void SetBool(string name, bool value) => parameters[name] = value;

        public void SetFloat(string name, float value) => parameters[name] = value;

        /// <summary>
        /// Unity clears a trigger once a transition consumes it; nothing here clears it, so it
        /// stays true until it is set again.
        /// </summary>
        public void SetTrigger(string name) => parameters[name] = true;
    }

    // Nothing here evaluates the game's curves, so a curve is only a value to hand on.
    public class AnimationCurve
    {
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => new();
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public static class LayerMask
    {
        // The game's layer names as this stand-in numbers them.
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "HelmetVisor", "Room",
            "InteractableObject", "Foliage", "Colliders", "PhysicsObject", "Triggers", "MapRadar", "NavigationSurface",
            "RoomLight", "Anomaly", "LineOfSight", "Enemies", "PlayerRagdoll", "MapHazards", "ScanNode", "EnemiesNotRendered",
        };

        public static int NameToLayer(string layerName) => System.Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
    }
}
