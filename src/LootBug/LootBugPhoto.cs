/*
 * Loads a replacement image for the Hoarding bug and builds the mesh and material it is drawn
 * with. Load runs once at startup. It leaves Photo null when no image is found or the image fails
 * to decode. LootBugPatch checks for that null, and for the config switch, before attaching a
 * LootBugFace to each bug as it starts. Material and Oval build their asset on the first call and
 * cache it in a static field, so later calls return the same instance. Material reads Photo at
 * that moment, so it needs Load to have succeeded first.
 */
using System.IO;
using System.Reflection;
using UnityEngine;

namespace ElriRio.LootBug
{
    // The photo shown in place of the Hoarding bug's own look.
    public static class LootBugPhoto
    {
        public static Texture2D Photo { get; private set; }
        static Mesh oval;
        static Material material;

        public static void Load(string pluginDir)
        {
            byte[] bytes = null;
            var path = Path.Combine(pluginDir, "lootbug.png");
            // A lootbug.png next to the plugin takes precedence over the copy embedded in the
            // assembly. The embedded resource is read only when no file was found.
            if (File.Exists(path))
            {
                bytes = File.ReadAllBytes(path);
            }

            if (bytes == null)
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("lootbug.png"))
                {
                    if (stream != null)
                    {
                        bytes = new byte[stream.Length];
                        stream.Read(bytes, 0, bytes.Length);
                    }
                }
            }

            if (bytes == null)
            {
                Plugin.Log.LogWarning("No loot bug photo: the Hoarding bug keeps its own look.");
                return;
            }

            // The 2x2 size is a placeholder, because LoadImage resizes the texture to the decoded
            // image. If decoding fails, the texture is dropped and Photo stays null.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            if (!ImageConversion.LoadImage(texture, bytes))
            {
                Plugin.Log.LogWarning("Couldn't read the loot bug photo.");
                return;
            }

            texture.name = "LootBugPhoto";
            texture.wrapMode = TextureWrapMode.Repeat;
            // The texture, like the cached material and mesh, is kept across scene loads, since
            // the static fields holding them outlive any one scene.
            Object.DontDestroyOnLoad(texture);
            Photo = texture;
        }

        // A lit material showing the photo, made once.
        internal static Material Material()
        {
            if (material != null)
            {
                return material;
            }

            // Falls back to the built-in Standard shader when HDRP/Lit is missing. The HasProperty
            // checks set the HDRP-only properties only when the chosen shader has them, while
            // mainTexture covers the other case.
            var shader = Shader.Find("HDRP/Lit") ?? Shader.Find("Standard");
            material = new Material(shader);
            material.name = "LootBugPhoto";
            if (material.HasProperty("_BaseColorMap"))
            {
                material.SetTexture("_BaseColorMap", Photo);
            }
            material.mainTexture = Photo;
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", Color.white);
            }
            if (material.HasProperty("_Smoothness"))
            {
                material.SetFloat("_Smoothness", 0.1f);
            }
            Object.DontDestroyOnLoad(material);
            return material;
        }

        // A flat two-sided disc of radius 0.5, with the photo mapped onto both faces.
        internal static Mesh Oval()
        {
            if (oval != null)
            {
                return oval;
            }

            // Each face has 40 rim points. The vertex array holds two blocks of 41, centre first
            // and then rim: 0-40 for the first side and 41-81 for the second. The triangle array
            // holds 40 triangles per side, 240 indices in all.
            const int ring = 40;
            var vertices = new Vector3[(ring + 1) * 2];
            var normals = new Vector3[vertices.Length];
            var uvs = new Vector2[vertices.Length];
            var triangles = new int[ring * 2 * 3];
            for (int side = 0; side < 2; side++)
            {
                int center = side * (ring + 1);
                float faceX = side == 0 ? -1f : 1f;
                vertices[center] = Vector3.zero;
                normals[center] = side == 0 ? Vector3.forward : Vector3.back;
                uvs[center] = new Vector2(0.5f, 0.5f);
                for (int i = 0; i < ring; i++)
                {
                    float a = i * Mathf.PI * 2f / ring;
                    vertices[center + 1 + i] = new Vector3(Mathf.Cos(a) * 0.5f, Mathf.Sin(a) * 0.5f, 0f);
                    normals[center + 1 + i] = normals[center];
                    // The u coordinate is mirrored on one side relative to the other, so the photo
                    // is not seen reversed from behind.
                    uvs[center + 1 + i] = new Vector2(0.5f + faceX * Mathf.Cos(a) * 0.5f, 0.5f + Mathf.Sin(a) * 0.5f);
                    // The modulo closes the fan: at i = 39, next wraps back to the first rim
                    // vertex, center + 1.
                    var next = center + 1 + (i + 1) % ring;
                    var t = (side * ring + i) * 3;
                    triangles[t] = center;
                    // The two sides swap the last two indices of each triangle. This reverses the
                    // winding, so each side is front-facing from the opposite direction, in step
                    // with its opposite normal.
                    triangles[t + 1] = side == 0 ? center + 1 + i : next;
                    triangles[t + 2] = side == 0 ? next : center + 1 + i;
                }
            }

            oval = new Mesh();
            oval.name = "LootBugOval";
            oval.vertices = vertices;
            oval.normals = normals;
            oval.uv = uvs;
            oval.triangles = triangles;
            oval.RecalculateBounds();
            Object.DontDestroyOnLoad(oval);
            return oval;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(HoarderBugAI), "Start")]
    static class LootBugPatch
    {
        static void Postfix(HoarderBugAI __instance)
        {
            if (!Plugin.LootBugPhotoOn.Value || LootBugPhoto.Photo == null)
            {
                return;
            }

            // Keeps one LootBugFace per bug even if this postfix runs more than once for the same
            // object.
            if (__instance.GetComponent<LootBugFace>() == null)
            {
                __instance.gameObject.AddComponent<LootBugFace>().bug = __instance;
            }
        }
    }
}
