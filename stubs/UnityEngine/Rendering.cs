// Stand-in for the engine rendering objects: Mesh arrays, Material properties, Shader, MeshFilter/Renderer, Resources.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private List<int[]> subMeshes = new() { new int[0] };

        public Vector3[] vertices { get; set; } = new Vector3[0];

        public Vector2[] uv { get; set; } = new Vector2[0];

        public Vector3[] normals { get; set; } = new Vector3[0];

        public int[] triangles
        {
            get => subMeshes.SelectMany(t => t).ToArray();
            // Accepts indices past the end of vertices, where Unity reports an error.
            set => subMeshes = new List<int[]> { (int[])value.Clone() };
        }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                while (subMeshes.Count < value)
                {
                    subMeshes.Add(new int[0]);
                }
                if (subMeshes.Count > value)
                {
                    subMeshes.RemoveRange(value, subMeshes.Count - value);
                }
            }
        }

        public void SetTriangles(List<int> triangles, int submesh) => subMeshes[submesh] = triangles.ToArray();

        // Each vertex normal is the normalised sum of the normals of the faces that use it.
        public void RecalculateNormals()
        {
            var sums = new Vector3[vertices.Length];
            var all = triangles;
            for (int i = 0; i + 2 < all.Length; i += 3)
            {
                var face = Vector3.Cross(vertices[all[i + 1]] - vertices[all[i]], vertices[all[i + 2]] - vertices[all[i]]);
                sums[all[i]] += face;
                sums[all[i + 1]] += face;
                sums[all[i + 2]] += face;
            }
            normals = sums.Select(n => n.normalized).ToArray();
        }

        // Bounds are not kept: nothing reads them.
        public void RecalculateBounds()
        {
        }

        public void Clear()
        {
            vertices = new Vector3[0];
            uv = new Vector2[0];
            normals = new Vector3[0];
            subMeshes = new List<int[]> { new int[0] };
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
    }

    public class MeshRenderer : Renderer
    {
    }

    public sealed class Shader : Object
    {
        internal Shader(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Fixed at true; in Unity it depends on whether the current graphics device can run the
        /// shader.
        /// </summary>
        public bool isSupported => true;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            properties = new Dictionary<string, object>(source.properties);
        }

        public Shader shader { get; }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        /// <summary>
        /// True only for a name set through a Set call; Unity answers from the material's shader,
        /// whether or not the property was set.
        /// </summary>
        public bool HasProperty(string propertyName) => properties.ContainsKey(propertyName);

        public void SetTexture(string propertyName, Texture value) => properties[propertyName] = value;

        public Texture GetTexture(string propertyName) => properties.GetValueOrDefault(propertyName) as Texture;

        public void SetColor(string propertyName, Color value) => properties[propertyName] = value;

        public void SetFloat(string propertyName, float value) => properties[propertyName] = value;

        /// <summary>
        /// Records nothing, unlike Unity, which adds the keyword to the material's enabled
        /// keywords.
        /// </summary>
        public void EnableKeyword(string keyword)
        {
        }
    }

    public static class Resources
    {
        private static Material defaultMaterial;

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (path == "Default-Material.mat" && typeof(T) == typeof(Material))
            {
                if (!defaultMaterial)
                {
                    defaultMaterial = new Material(new Shader("Standard")) { name = "Default-Material" };
                }
                return (T)(Object)defaultMaterial;
            }
            return null;
        }
    }
}
