/*
 * Builds repainted robot materials on demand from one template material, its textures and a list
 * of named colour palettes. Load must run first: it reads the bundle assets into shared pixel
 * arrays and the palette list, then merges in player JSON colours and PNG files. Get returns a
 * cached material, the template, or null while a background task paints the pixels. Pump, called
 * repeatedly from the main thread, turns one finished task per call into textures and a cached
 * material. ReleaseAll destroys the painted materials and forgets pending tasks, so later Get
 * calls paint again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;

namespace CompanyRnD
{
    // ===============================================================
    // PAINT SHOP - repaints robots with no exporting at all.
    //
    // A colour is: take the factory robot's BaseColor and MaskMap, recolour them here through
    // the paint mask, build a material from them.
    //
    // Three sources, and they mix:
    //   * in the bundle        - floats per colour in the bundle's palettes asset
    //   * player colours       - floats per colour in BepInEx/config/CompanyRnD/colours.json
    //                            (or any CompanyRnD.colours.json under the plugins folder)
    //   * hand-painted         - any <name>.png dropped in BepInEx/config/CompanyRnD/colours/
    //                            (a BaseColor laid over the template)
    //
    // Float colours are painted on a background thread, cached per colour, then uploaded on
    // the main thread.
    // ===============================================================
    internal static class PaintShop
    {
        /// <summary>
        /// Template material that every painted material copies; it stays null when Load gets no
        /// bundle, and then Get returns null for every name.
        /// </summary>
        private static Material factory;
        /// <summary>
        /// The three pixel arrays are indexed the same way, so index i is the same texel in each;
        /// painting assumes paintPx and maskPx are at least as long as the array it loops over.
        /// </summary>
        private static Color32[] basePx;
        private static Color32[] paintPx;
        private static Color32[] maskPx;
        private static int w;
        private static int h;
        /// <summary>
        /// Reference luminance per channel under the keys body, accent and metal; PaintBase needs
        /// all three.
        /// </summary>
        private static Dictionary<string, float> refs;
        private static List<Palette> list = new List<Palette>();
        /// <summary>
        /// Finished materials by colour name, including the factory entry and fallbacks stored
        /// after a failure, so each name is painted at most once until ReleaseAll.
        /// </summary>
        private static readonly Dictionary<string, Material> cache = new Dictionary<string, Material>();
        /// <summary>
        /// Pending background paints by colour name; an entry lives from the first Get for that
        /// name until the Pump that collects it.
        /// </summary>
        private static readonly Dictionary<string, Job> jobs = new Dictionary<string, Job>();

        public static IReadOnlyList<Palette> All => list;

        /// <summary>
        /// One named colour; body, accent and metal each hold #RRGGBB, RAINBOW, DARK: with a
        /// factor, or null, and a non-null texture path marks a hand-painted colour.
        /// </summary>
        internal class Palette
        {
            public string name;
            public string body;
            public string accent;
            public string metal;
            public string texture;
            public double? metallic;
        }

        private class Job
        {
            public Palette P;
            public Task<(Color32[], Color32[])> Work;
        }

        /// <summary>
        /// If any of the six assets is missing it logs and returns before reading palettes or
        /// pixels, so the colour list stays empty.
        /// </summary>
        public static void Load(AssetBundle bundle)
        {
            if (bundle == null)
                return;

            factory = bundle.LoadAsset<Material>("Robot_factory");
            TextAsset palettes = bundle.LoadAsset<TextAsset>("palettes");
            TextAsset paintRefs = bundle.LoadAsset<TextAsset>("paint_refs");
            Texture2D baseColor = bundle.LoadAsset<Texture2D>("Robot_BaseColor_factory");
            Texture2D paintMask = bundle.LoadAsset<Texture2D>("Robot_PaintMask");
            Texture2D maskMap = bundle.LoadAsset<Texture2D>("Robot_MaskMap");
            if (factory == null || palettes == null || paintRefs == null || baseColor == null || paintMask == null || maskMap == null)
            {
                Plugin.Log.LogWarning("Robot paint data missing from the bundle; robots stay in factory colours.");
                return;
            }

            // A palettes asset that deserialises to null becomes an empty list instead of leaving
            // list null.
            list = JsonConvert.DeserializeObject<List<Palette>>(palettes.text) ?? new List<Palette>();
            refs = JsonConvert.DeserializeObject<Dictionary<string, float>>(paintRefs.text);
            w = baseColor.width;
            h = baseColor.height;
            basePx = baseColor.GetPixels32();
            paintPx = paintMask.GetPixels32();
            maskPx = maskMap.GetPixels32();
            // Seeding the cache lets Get return the template for factory and for an empty name
            // without searching the list.
            cache["factory"] = factory;
            // Runs after the bundle list is set, so a player colour with the same name replaces
            // the bundled one.
            AddPlayerColours();
            Plugin.Log.LogInfo($"Robot paint shop ready: {list.Count} colours");
        }

        /// <summary>
        /// Callers that get null must ask again after Pump has finished the paint. Unknown names
        /// get the template without caching it, hand-painted colours are built at once, and float
        /// colours start one background task per name.
        /// </summary>
        public static Material Get(string name)
        {
            if (factory == null)
                return null;

            Stations.FixShaders();
            if (string.IsNullOrEmpty(name))
                name = "factory";

            if (cache.TryGetValue(name, out Material ready))
                return ready;

            // Names are compared exactly, so player and PNG colours, stored trimmed and
            // lower-case, are found only in that form.
            Palette p = list.FirstOrDefault(x => x.name == name);
            if (p == null)
                return factory;

            // Runs on the calling thread; a failed load returns the template, which is then cached
            // under the name so it is not retried.
            if (p.texture != null)
                return cache[name] = HandPainted(p);

            // A repeat request while the task runs adds nothing. Without both metallic and metal
            // the mask is not painted and the material keeps the template's mask map.
            if (!jobs.ContainsKey(name))
            {
                jobs[name] = new Job
                {
                    P = p,
                    Work = Task.Run(() => (PaintBase(p), p.metallic.HasValue && p.metal != null ? PaintMask((float)p.metallic.Value) : null))
                };
            }
            return null;
        }

        /// <summary>
        /// Collects at most one finished task per call, so with one call per frame the uploads are
        /// spread across frames; it creates Unity textures and so belongs on the main thread.
        /// </summary>
        public static void Pump()
        {
            Job done = jobs.Values.FirstOrDefault(j => j.Work.IsCompleted);
            if (done == null)
                return;

            jobs.Remove(done.P.name);
            // Caching the template under the failed name makes later Get calls return it instead
            // of starting another task.
            if (done.Work.IsFaulted)
            {
                Plugin.Log.LogError($"Painting '{done.P.name}' failed: {done.Work.Exception?.InnerException}");
                cache[done.P.name] = factory;
                return;
            }

            float started = Time.realtimeSinceStartup;
            var (basePaint, maskPaint) = done.Work.Result;

            var mat = new Material(factory) { name = "Robot_" + done.P.name };
            Shader shader = Shader.Find(factory.shader.name);
            if (shader != null)
                mat.shader = shader;

            // The base colour is created as sRGB (linear false) while the mask map below is
            // linear.
            var baseTex = new Texture2D(w, h, TextureFormat.RGB24, true, false) { name = "Robot_BaseColor_" + done.P.name };
            baseTex.SetPixels32(basePaint);
            // Uploads with mipmaps while still readable, compresses, then uploads again with
            // makeNoLongerReadable so the CPU copy of the pixels is released.
            baseTex.Apply(true, false);
            baseTex.Compress(false);
            baseTex.Apply(false, true);
            mat.SetTexture("_BaseColorMap", baseTex);

            if (maskPaint != null)
            {
                var maskTex = new Texture2D(w, h, TextureFormat.RGBA32, true, true) { name = "Robot_MaskMap_" + done.P.name };
                maskTex.SetPixels32(maskPaint);
                maskTex.Apply(true, false);
                maskTex.Compress(false);
                maskTex.Apply(false, true);
                mat.SetTexture("_MaskMap", maskTex);
            }

            cache[done.P.name] = mat;
            Plugin.Log.LogInfo(string.Format("Robot colour '{0}' ready (upload {1:0} ms)", done.P.name, (Time.realtimeSinceStartup - started) * 1000f));
        }

        /// <summary>
        /// Later sources win: config-folder colours.json first, then each CompanyRnD.colours.json
        /// under the plugins folder, then PNG files, each removing any same-named colour before
        /// adding.
        /// </summary>
        private static void AddPlayerColours()
        {
            string folder = Path.Combine(Paths.ConfigPath, "CompanyRnD");
            var files = new List<string>();
            string configFile = Path.Combine(folder, "colours.json");
            if (File.Exists(configFile))
                files.Add(configFile);

            try
            {
                // A failed search of the plugins folder is ignored, leaving only the config file
                // if present.
                files.AddRange(Directory.GetFiles(Paths.PluginPath, "CompanyRnD.colours.json", SearchOption.AllDirectories));
            }
            catch
            {
            }

            foreach (string file in files)
            {
                try
                {
                    List<Palette> read = JsonConvert.DeserializeObject<List<Palette>>(File.ReadAllText(file)) ?? new List<Palette>();
                    int added = 0;
                    foreach (Palette p in read)
                    {
                        // Entries with a texture path are skipped, so hand-painted colours come
                        // only from PNG files.
                        if (string.IsNullOrWhiteSpace(p.name) || p.texture != null)
                            continue;

                        // One unreadable channel drops the whole entry; an unreadable file is
                        // logged and the other files still load.
                        if (!Valid(p.body) || !Valid(p.accent) || !Valid(p.metal))
                        {
                            Plugin.Log.LogWarning("Colour '" + p.name + "' in " + file + " has a colour I can't read; skipped.");
                            continue;
                        }

                        // For example a JSON name of "Rust Red " is stored as "rust red".
                        p.name = p.name.Trim().ToLowerInvariant();
                        list.RemoveAll(x => x.name == p.name);
                        list.Add(p);
                        added++;
                    }
                    Plugin.Log.LogInfo($"Added {added} robot colours from {file}");
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Couldn't read robot colours from " + file + ": " + e.Message);
                }
            }

            string paintedFolder = Path.Combine(folder, "colours");
            if (Directory.Exists(paintedFolder))
            {
                foreach (string png in Directory.GetFiles(paintedFolder, "*.png"))
                {
                    // The file name becomes the colour name, so Sky.png becomes sky.
                    string name = Path.GetFileNameWithoutExtension(png).Trim().ToLowerInvariant();
                    list.RemoveAll(x => x.name == name);
                    list.Add(new Palette { name = name, texture = png });
                    Plugin.Log.LogInfo("Added hand-painted robot colour '" + name + "'");
                }
            }
        }

        /// <summary>
        /// Accepts null (channel left unpainted), RAINBOW, DARK: followed by an invariant-culture
        /// number such as DARK:0.4, or # with exactly six hex digits such as #FF8000; #F80 or a
        /// lower-case rainbow fails.
        /// </summary>
        private static bool Valid(string hx)
        {
            if (hx == null || hx == "RAINBOW")
                return true;
            if (hx.StartsWith("DARK:") && float.TryParse(hx.Substring(5), NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                return true;
            return hx.StartsWith("#") && hx.Length == 7 && int.TryParse(hx.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _);
        }

        /// <summary>
        /// LoadImage replaces the 2x2 placeholder with the image's real size, and a size different
        /// from the template is only warned about. On any failure the partial texture and material
        /// are destroyed and the template is returned.
        /// </summary>
        private static Material HandPainted(Palette p)
        {
            var mat = new Material(factory) { name = "Robot_" + p.name };
            Shader shader = Shader.Find(factory.shader.name);
            if (shader != null)
                mat.shader = shader;

            Texture2D tex = null;
            try
            {
                tex = new Texture2D(2, 2, TextureFormat.RGB24, true, false) { name = "Robot_BaseColor_" + p.name };
                if (!tex.LoadImage(File.ReadAllBytes(p.texture), false))
                    throw new Exception("not a readable PNG");

                if (tex.width != w || tex.height != h)
                    Plugin.Log.LogWarning($"'{p.name}' is {tex.width}x{tex.height}; the template is {w}x{h}. It will still work if it's the same layout.");

                tex.Compress(false);
                tex.Apply(true, true);
                mat.SetTexture("_BaseColorMap", tex);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Couldn't load hand-painted colour '" + p.name + "': " + e.Message);
                UnityEngine.Object.Destroy(tex);
                UnityEngine.Object.Destroy(mat);
                return factory;
            }
            return mat;
        }

        /// <summary>
        /// Repeats the shader lookup for every cached painted material and swaps only when
        /// Shader.Find returns a different instance; the template and destroyed entries are
        /// skipped.
        /// </summary>
        public static void FixPaintedShaders()
        {
            foreach (Material mat in cache.Values)
            {
                if (mat == null || mat == factory)
                    continue;

                Shader shader = Shader.Find(mat.shader.name);
                if (shader != null && mat.shader != shader)
                {
                    mat.shader = shader;
                    Plugin.Log.LogInfo("Fixed shader on early-painted " + mat.name);
                }
            }
        }

        /// <summary>
        /// Keeps the template and any texture it shares with a painted material, and leaves only
        /// the factory entry in the cache.
        /// </summary>
        public static void ReleaseAll()
        {
            int released = 0;
            // Iterates a copy because entries are removed from the cache inside the loop.
            foreach (KeyValuePair<string, Material> entry in cache.ToList())
            {
                if (entry.Value == factory)
                    continue;

                Texture baseTex = entry.Value.GetTexture("_BaseColorMap");
                Texture maskTex = entry.Value.GetTexture("_MaskMap");
                if (baseTex != null && baseTex != factory.GetTexture("_BaseColorMap"))
                    UnityEngine.Object.Destroy(baseTex);
                if (maskTex != null && maskTex != factory.GetTexture("_MaskMap"))
                    UnityEngine.Object.Destroy(maskTex);
                UnityEngine.Object.Destroy(entry.Value);
                cache.Remove(entry.Key);
                released++;
            }
            // Running tasks are not stopped; Pump simply never collects them, and the next Get for
            // that name starts a new paint.
            jobs.Clear();
            if (released > 0)
                Plugin.Log.LogInfo($"Released {released} painted robot colours");
        }

        /// <summary>
        /// Expects input Valid accepted; #FF8000 gives (1, 0.502, 0).
        /// </summary>
        private static (float, float, float) Hex(string hx)
        {
            string digits = hx.TrimStart('#');
            return (int.Parse(digits.Substring(0, 2), NumberStyles.HexNumber) / 255f,
                    int.Parse(digits.Substring(2, 2), NumberStyles.HexNumber) / 255f,
                    int.Parse(digits.Substring(4, 2), NumberStyles.HexNumber) / 255f);
        }

        /// <summary>
        /// Converts hue, saturation and value, each 0 to 1, to RGB by sixths of the hue circle: hue
        /// 0.5, s 0.85, v 1 gives sector 3, frac 0, p 0.15, q 1, so (0.15, 1, 1). The modulo makes
        /// hue 1 give the same colour as hue 0.
        /// </summary>
        private static (float, float, float) Hsv(float hue, float s, float v)
        {
            float scaled = hue * 6f;
            int sector = (int)Math.Floor(scaled) % 6;
            float frac = scaled - (float)Math.Floor(scaled);
            float p = v * (1f - s);
            float q = v * (1f - s * frac);
            float t = v * (1f - s * (1f - frac));
            switch (sector)
            {
                case 0: return (v, t, p);
                case 1: return (q, v, p);
                case 2: return (p, v, t);
                case 3: return (p, q, v);
                case 4: return (t, p, v);
                default: return (v, p, q);
            }
        }

        private static float Clamp01(float x)
        {
            if (x < 0f) return 0f;
            if (x > 1f) return 1f;
            return x;
        }

        /// <summary>
        /// Runs off the main thread and reads only the shared arrays and refs. For each pixel the
        /// paint mask's red, green and blue weight body, accent and metal, applied in that order,
        /// each blending over the result of the ones before.
        /// </summary>
        private static Color32[] PaintBase(Palette p)
        {
            (string colour, float reference)[] channels =
            {
                (p.body, refs["body"]),
                (p.accent, refs["accent"]),
                (p.metal, refs["metal"])
            };
            (float, float, float)[] flat = channels
                .Select(ch => ch.colour != null && ch.colour.StartsWith("#") ? Hex(ch.colour) : (0f, 0f, 0f))
                .ToArray();

            var result = new Color32[basePx.Length];
            for (int i = 0; i < basePx.Length; i++)
            {
                Color32 src = basePx[i];
                float r0 = src.r / 255f;
                float g0 = src.g / 255f;
                float b0 = src.b / 255f;
                // Taken once from the original pixel, not from the blended value, so every channel
                // is shaded by the template's own brightness.
                float lum = 0.2126f * r0 + 0.7152f * g0 + 0.0722f * b0;
                float r = r0;
                float g = g0;
                float b = b0;
                Color32 paint = paintPx[i];

                for (int c = 0; c < 3; c++)
                {
                    var ch = channels[c];
                    if (ch.colour == null)
                        continue;

                    byte weightByte = c == 0 ? paint.r : c == 1 ? paint.g : paint.b;
                    float weight = weightByte / 255f;
                    if (weight <= 0f)
                        continue;

                    float nr, ng, nb;
                    if (ch.colour.StartsWith("DARK:"))
                    {
                        float dark = float.Parse(ch.colour.Substring(5), CultureInfo.InvariantCulture);
                        // Mostly the grey level with 15% of the original colour, scaled by the
                        // factor: lum 0.5, r0 0.6 and DARK:0.4 give (0.425 + 0.09) times 0.4 =
                        // 0.206.
                        nr = (lum * 0.85f + r0 * 0.15f) * dark;
                        ng = (lum * 0.85f + g0 * 0.15f) * dark;
                        nb = (lum * 0.85f + b0 * 0.15f) * dark;
                    }
                    else
                    {
                        (float, float, float) tint;
                        if (ch.colour == "RAINBOW")
                        {
                            int x = i % w;
                            // GetPixels32 rows start at the bottom, so y is flipped to count from
                            // the top; the hue runs twice round the circle along the diagonal, 0
                            // at x+y = 0 and again at x+y = (w+h)/2.
                            int y = h - 1 - i / w;
                            tint = Hsv((float)(x + y) / (w + h) * 2f % 1f, 0.85f, 1f);
                        }
                        else
                        {
                            tint = flat[c];
                        }
                        // Scales the tint by brightness against the channel's reference, clamped
                        // to 0.6 to 1.35: lum 0.25 against 0.5 gives sqrt(0.5), about 0.71; the
                        // 0.001 floor avoids dividing by zero.
                        float shade = (float)Math.Sqrt(lum / Math.Max(ch.reference, 0.001f));
                        shade = shade < 0.6f ? 0.6f : shade > 1.35f ? 1.35f : shade;
                        nr = tint.Item1 * shade;
                        ng = tint.Item2 * shade;
                        nb = tint.Item3 * shade;
                    }

                    // A weight byte of 128 gives about half new colour and half the earlier
                    // result.
                    r = r * (1f - weight) + Clamp01(nr) * weight;
                    g = g * (1f - weight) + Clamp01(ng) * weight;
                    b = b * (1f - weight) + Clamp01(nb) * weight;
                }

                // Adding 0.5 rounds to the nearest byte; alpha is fixed at 255.
                result[i] = new Color32((byte)(r * 255f + 0.5f), (byte)(g * 255f + 0.5f), (byte)(b * 255f + 0.5f), 255);
            }
            return result;
        }

        /// <summary>
        /// Only where the paint mask's blue weight is non-zero does anything change: red moves
        /// toward the metallic value clamped to 0 to 1, alpha is raised to at least 0.55, green and
        /// blue are copied. Weight 1, metallic 0.9 and source alpha 0.3 give red 0.9 and alpha
        /// 0.55.
        /// </summary>
        private static Color32[] PaintMask(float metallic)
        {
            var result = new Color32[maskPx.Length];
            for (int i = 0; i < maskPx.Length; i++)
            {
                Color32 src = maskPx[i];
                float metalWeight = paintPx[i].b / 255f;
                float metal = src.r / 255f * (1f - metalWeight) + Math.Clamp(metallic, 0f, 1f) * metalWeight;
                float smooth = src.a / 255f;
                smooth = smooth * (1f - metalWeight) + Math.Max(smooth, 0.55f) * metalWeight;
                result[i] = new Color32((byte)(metal * 255f + 0.5f), src.g, src.b, (byte)(smooth * 255f + 0.5f));
            }
            return result;
        }
    }
}
