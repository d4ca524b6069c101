// Stand-in for the Unity engine: asset bundles (the stand-in's own JSON bundle format) and text assets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public sealed class TextAsset : Object
    {
        internal TextAsset(string text)
        {
            this.text = text ?? "";
        }

        public string text { get; }
    }

    /// <summary>
    /// A bundle of named assets. The stand-in's bundle file is JSON:
    /// <code>
    /// { "shaders": [ { "name": "HDRP/Lit", "renderQueue": 2000, "passes": ["Forward"] } ],
    ///   "assets": [
    ///     { "type": "TextAsset", "name": "palettes", "text": "..." },
    ///     { "type": "Texture2D", "name": "Mask", "width": 4, "height": 4, "color": [1, 1, 1, 1] },
    ///     { "type": "Material", "name": "Robot_factory", "shader": "HDRP/Lit", "renderQueue": 2000,
    ///       "colors": { "_BaseColor": [1, 1, 1, 1] }, "textures": { "_BaseColorMap": "Mask" }, "keywords": [] },
    ///     { "type": "GameObject", "name": "Prefab", ...node } ] }
    /// </code>
    /// A node (the GameObject asset itself and each of its "children") has: "name", "position",
    /// "rotation" (Euler degrees), "scale", "active", "layer", "tag"; "box": { "center", "size",
    /// "mesh" (the mesh's name) } for a box mesh; "renderer": "mesh" or "skinned" with "materials"
    /// (names) to draw that box; "collider": "box" (fitted to the box) with "trigger"; "components":
    /// [ { "type": "Animator", "values": { "speed": 1 } } ] (a component type by name; values set its
    /// fields or properties, an asset by name where the member is an asset); "children": [ nodes ].
    /// Vectors and colours are arrays of numbers. Shaders the materials name but "shaders" does not
    /// list get queue 2000 and no passes; a material without "shader" names "HDRP/Lit". The bundle's
    /// shaders are its own copies: Shader.Find finds them only for names the game has no shader of.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private readonly List<Object> assets = new List<Object>();
        private readonly Dictionary<string, Shader> ownShaders = new Dictionary<string, Shader>();

        private AssetBundle()
        {
        }

        /// <summary>The bundle in the file, or null (with an error in the log) when it cannot be read.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            try
            {
                JObject doc = JObject.Parse(File.ReadAllText(path));
                var bundle = new AssetBundle { name = Path.GetFileName(path) };
                bundle.Read(doc);
                return bundle;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is Newtonsoft.Json.JsonException || e is FormatException || e is InvalidCastException || e is ArgumentException)
            {
                Debug.LogError("Unable to open archive file: " + path + " (" + e.Message + ")");
                return null;
            }
        }

        /// <summary>The asset of that name (any case) and type, or null.</summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            return assets.OfType<T>().FirstOrDefault(a => a != null && string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase));
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            return assets.OfType<T>().Where(a => a != null).ToArray();
        }

        // ---- reading ----

        private void Read(JObject doc)
        {
            var shaders = new Dictionary<string, JObject>();
            foreach (JObject s in doc["shaders"] ?? new JArray()) shaders[(string)s["name"]] = s;
            var list = (doc["assets"] ?? new JArray()).Cast<JObject>().ToList();

            // Text and textures first, then the materials that use them, then the objects that use those.
            foreach (JObject a in list.Where(a => Kind(a) == "TextAsset"))
            {
                assets.Add(new TextAsset((string)a["text"]) { name = (string)a["name"] });
            }
            foreach (JObject a in list.Where(a => Kind(a) == "Texture2D"))
            {
                var tex = new Texture2D((int)a["width"], (int)a["height"]) { name = (string)a["name"] };
                if (a["color"] != null) tex.Fill(ToColor(a["color"]));
                assets.Add(tex);
            }
            foreach (JObject a in list.Where(a => Kind(a) == "Material"))
            {
                assets.Add(ReadMaterial(a, shaders));
            }
            foreach (JObject a in list.Where(a => Kind(a) == "GameObject"))
            {
                assets.Add(ReadNode(a));
            }
            foreach (JObject a in list)
            {
                string kind = Kind(a);
                if (kind != "TextAsset" && kind != "Texture2D" && kind != "Material" && kind != "GameObject")
                {
                    throw new FormatException("unknown asset type '" + kind + "'");
                }
            }
        }

        private static string Kind(JObject a) => (string)a["type"];

        private Material ReadMaterial(JObject a, Dictionary<string, JObject> shaders)
        {
            string shaderName = (string)a["shader"] ?? "HDRP/Lit";
            if (!ownShaders.TryGetValue(shaderName, out Shader shader))
            {
                shaders.TryGetValue(shaderName, out JObject s);
                shader = ownShaders[shaderName] = Shader.Load(shaderName, (int?)s?["renderQueue"] ?? 2000, s?["passes"]?.Values<string>());
            }
            var mat = new Material((string)a["name"], shader);
            if (a["renderQueue"] != null) mat.renderQueue = (int)a["renderQueue"];
            foreach (JProperty p in (a["colors"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                mat.SetColor(p.Name, ToColor(p.Value));
            }
            foreach (JProperty p in (a["textures"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                mat.SetTexture(p.Name, p.Value.Type == JTokenType.Null ? null : Need<Texture>((string)p.Value));
            }
            foreach (string k in a["keywords"]?.Values<string>() ?? Enumerable.Empty<string>())
            {
                if (!mat.keywords.Contains(k)) mat.keywords.Add(k);
            }
            return mat;
        }

        /// <summary>A GameObject asset: built outside every scene, so nothing in it wakes until it is instantiated.</summary>
        private GameObject ReadNode(JObject n)
        {
            GameObject go = GameObject.CreateDetached((string)n["name"] ?? "GameObject", typeof(Transform));
            go.SetActiveQuiet((bool?)n["active"] ?? true);
            if (n["layer"] != null) go.layer = (int)n["layer"];
            if (n["tag"] != null) go.tag = (string)n["tag"];

            foreach (JObject c in n["children"] ?? new JArray())
            {
                ReadNode(c).transform.SetParent(go.transform, false);
            }
            // The pose is set after the children are attached, so they keep their own local poses.
            Transform t = go.transform;
            if (n["position"] != null) t.localPosition = ToVector(n["position"]);
            if (n["rotation"] != null) t.localRotation = Quaternion.Euler(ToVector(n["rotation"]));
            if (n["scale"] != null) t.localScale = ToVector(n["scale"]);

            if (n["box"] is JObject box)
            {
                Vector3 center = box["center"] != null ? ToVector(box["center"]) : Vector3.zero;
                Vector3 size = box["size"] != null ? ToVector(box["size"]) : Vector3.one;
                Mesh mesh = Mesh.Box((string)box["mesh"] ?? go.name, center, size);
                Material[] mats = (n["materials"]?.Values<string>() ?? Enumerable.Empty<string>()).Select(Need<Material>).ToArray();
                string renderer = (string)n["renderer"];
                if (renderer == "skinned")
                {
                    var smr = (SkinnedMeshRenderer)go.AddComponentQuiet(typeof(SkinnedMeshRenderer));
                    smr.sharedMesh = mesh;
                    smr.sharedMaterials = mats;
                }
                else if (renderer == "mesh")
                {
                    ((MeshFilter)go.AddComponentQuiet(typeof(MeshFilter))).sharedMesh = mesh;
                    ((MeshRenderer)go.AddComponentQuiet(typeof(MeshRenderer))).sharedMaterials = mats;
                }
                else if (renderer != null)
                {
                    throw new FormatException("unknown renderer '" + renderer + "'");
                }

                string collider = (string)n["collider"];
                if (collider == "box")
                {
                    var col = (BoxCollider)go.AddComponentQuiet(typeof(BoxCollider));
                    col.center = center;
                    col.size = size;
                    col.isTrigger = (bool?)n["trigger"] ?? false;
                }
                else if (collider != null)
                {
                    throw new FormatException("unknown collider '" + collider + "'");
                }
            }

            foreach (JObject c in n["components"] ?? new JArray())
            {
                Type type = ComponentType((string)c["type"]);
                Component added = go.AddComponentQuiet(type);
                foreach (JProperty v in (c["values"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                {
                    SetMember(added, v.Name, v.Value);
                }
            }
            return go;
        }

        private T Need<T>(string name) where T : Object
        {
            return LoadAsset<T>(name) ?? throw new FormatException("no " + typeof(T).Name + " named '" + name + "' in the bundle");
        }

        /// <summary>A component type by full name or plain name, from any loaded assembly.</summary>
        private static Type ComponentType(string name)
        {
            Type found = null;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(x => x != null).ToArray();
                }
                foreach (Type t in types)
                {
                    if (!typeof(Component).IsAssignableFrom(t) || t.IsAbstract) continue;
                    if (t.FullName == name) return t;
                    if (t.Name == name && found == null) found = t;
                }
            }
            return found ?? throw new FormatException("no component type '" + name + "'");
        }

        private void SetMember(Component target, string member, JToken value)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public;
            PropertyInfo prop = target.GetType().GetProperty(member, flags);
            FieldInfo field = prop == null ? target.GetType().GetField(member, flags) : null;
            Type type = prop?.PropertyType ?? field?.FieldType ?? throw new FormatException(target.GetType().Name + " has no member '" + member + "'");
            object converted = Convert(value, type);
            if (prop != null) prop.SetValue(target, converted);
            else field.SetValue(target, converted);
        }

        private object Convert(JToken value, Type type)
        {
            if (value.Type == JTokenType.Null) return null;
            if (type == typeof(Vector3)) return ToVector(value);
            if (type == typeof(Vector2)) return new Vector2((float)value[0], (float)value[1]);
            if (type == typeof(Color)) return ToColor(value);
            if (typeof(Object).IsAssignableFrom(type))
            {
                string assetName = (string)value;
                return assets.FirstOrDefault(a => type.IsInstanceOfType(a) && string.Equals(a.name, assetName, StringComparison.OrdinalIgnoreCase))
                    ?? throw new FormatException("no " + type.Name + " named '" + assetName + "' in the bundle");
            }
            return value.ToObject(type);
        }

        private static Vector3 ToVector(JToken v) => new Vector3((float)v[0], (float)v[1], (float)v[2]);

        private static Color ToColor(JToken v)
        {
            var c = v.Values<float>().ToArray();
            return new Color(c[0], c[1], c[2], c.Length > 3 ? c[3] : 1f);
        }
    }
}
