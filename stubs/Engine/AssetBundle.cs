// Stand-in for Unity's AssetBundle. A bundle here is a small JSON file of the stand-in's own:
//   { "scenes":   [ { "path": "Assets/Maps/Harbor.unity", "objects": [ <object>, ... ] } ],
//     "prefabs":  [ <object>, ... ],
//     "clips":    [ "Brace", ... ],
//     "textures": [ { "name": "icon", "width": 4, "height": 4 } ] }
// <object>: { "name", "position": [x,y,z], "rotation": [x,y,z] (Euler degrees), "scale": [x,y,z],
//             "active": true, "static": false, "layer": 0 or "OuterWall",
//             "components": [ { "type": "UnityEngine.BoxCollider", "<field or property>": <value>, ... } ],
//             "children": [ <object>, ... ] }
// Values are converted to the member's type: numbers, strings, enums by name, [x,y,z] vectors, [r,g,b(,a)]
// colours, Euler rotations, { "ref": "Root/Child" } (an object of the same tree, or its component of the
// member's type), { "asset": "name" } (an asset of this bundle), and materials
// { "shader": "Standard", "supported": true, "name", "colors": { "_Color": [..] }, "floats": { .. }, "textures": { "_MainTex": "name" }, "keywords": [..] }.
// A component type that no loaded assembly defines becomes a missing script.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        static readonly List<AssetBundle> _loaded = new List<AssetBundle>();
        JObject _doc;
        readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        internal sealed class SceneSource
        {
            public string Name, Path;
            public JArray Objects;
            public AssetBundle Bundle;
            public List<GameObject> Build() { return Bundle.BuildTree(Objects, null); }
        }

        public static AssetBundle[] GetAllLoadedAssetBundles() { return _loaded.Where(b => b).ToArray(); }

        public static AssetBundle LoadFromFile(string path)
        {
            string n = System.IO.Path.GetFileName(path).ToLowerInvariant();
            if (_loaded.Any(b => b && b.name == n)) { Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded."); return null; }
            JObject doc;
            try { doc = JObject.Parse(File.ReadAllText(path)); }
            catch (Exception e) { Debug.LogError("Unable to read header from archive file: " + path + " (" + e.Message + ")"); return null; }
            var bundle = new AssetBundle { _doc = doc, name = n };
            _loaded.Add(bundle);
            return bundle;
        }

        internal static SceneSource FindScene(string sceneName)
        {
            foreach (AssetBundle b in _loaded)
                foreach (JObject s in (JArray)b._doc["scenes"] ?? new JArray())
                {
                    string p = (string)s["path"] ?? "";
                    string n = System.IO.Path.GetFileNameWithoutExtension(p);
                    if (n == sceneName || p == sceneName) return new SceneSource { Name = n, Path = p, Objects = (JArray)s["objects"] ?? new JArray(), Bundle = b };
                }
            return null;
        }

        public string[] GetAllScenePaths() { return ((JArray)_doc["scenes"] ?? new JArray()).Select(s => (string)s["path"]).ToArray(); }
        public string[] GetAllAssetNames()
        {
            var names = new List<string>();
            foreach (string k in new[] { "prefabs", "textures" })
                foreach (JToken t in (JArray)_doc[k] ?? new JArray()) names.Add((string)t["name"]);
            foreach (JToken t in (JArray)_doc["clips"] ?? new JArray()) names.Add((string)t);
            // Plain names are returned here, and LoadAsset matches plain names only. Unity gives
            // each asset's full lower-case path and accepts that path as a name too.
            return names.ToArray();
        }

        public T LoadAsset<T>(string name) where T : Object { return LoadAsset(name, typeof(T)) as T; }
        public Object LoadAsset(string name, Type type)
        {
            if (_assets.TryGetValue(type.Name + ":" + name, out Object have) && have) return have;
            Object made = null;
            // Only GameObject, or a base type of it, finds a prefab here. Asking for a component
            // type by a prefab's name gives null, while Unity returns that component from the
            // prefab's root.
            if (type.IsAssignableFrom(typeof(GameObject)))
            {
                JObject p = ((JArray)_doc["prefabs"] ?? new JArray()).OfType<JObject>().FirstOrDefault(o => string.Equals((string)o["name"], name, StringComparison.OrdinalIgnoreCase));
                if (p != null) made = BuildTree(new JArray(p), null, true)[0];
            }
            if (made == null && type.IsAssignableFrom(typeof(AnimationClip)))
            {
                string c = ((JArray)_doc["clips"] ?? new JArray()).Select(t => (string)t).FirstOrDefault(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
                if (c != null) made = new AnimationClip { name = c };
            }
            if (made == null && (type.IsAssignableFrom(typeof(Texture2D)) || type == typeof(Sprite)))
            {
                JObject t = ((JArray)_doc["textures"] ?? new JArray()).OfType<JObject>().FirstOrDefault(o => string.Equals((string)o["name"], name, StringComparison.OrdinalIgnoreCase));
                if (t != null)
                {
                    var tex = new Texture2D((int?)t["width"] ?? 4, (int?)t["height"] ?? 4) { name = (string)t["name"] };
                    made = type == typeof(Sprite) ? (Object)Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f)) : tex;
                    made.name = tex.name;
                }
            }
            if (made != null) _assets[type.Name + ":" + name] = made;
            return made;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            _loaded.Remove(this);
            if (unloadAllLoadedObjects) foreach (Object o in _assets.Values) DestroyImmediate(o);
            _assets.Clear();
            DestroyImmediate(this);
        }
        internal static void UnloadAll() { _loaded.Clear(); }

        // Makes the objects of a scene (into the scene being loaded) or a prefab (an asset, in no scene).
        List<GameObject> BuildTree(JArray objects, Transform parent, bool asset = false)
        {
            var made = new List<GameObject>();
            var late = new List<Action>();
            var roots = new List<GameObject>();
            foreach (JObject o in objects) roots.Add(Make(o, parent, asset, late, roots));
            foreach (Action a in late) a();
            made.AddRange(roots);
            return made;
        }

        GameObject Make(JObject o, Transform parent, bool asset, List<Action> late, List<GameObject> roots)
        {
            GameObject go = asset ? EngineLoop.Prefab((string)o["name"] ?? "GameObject") : new GameObject((string)o["name"] ?? "GameObject");
            if (parent != null) go.transform.SetParentRaw(parent);
            Transform t = go.transform;
            if (o["position"] != null) t.localPosition = (Vector3)Convert(o["position"], typeof(Vector3), null, null);
            if (o["rotation"] != null) t.localRotation = (Quaternion)Convert(o["rotation"], typeof(Quaternion), null, null);
            if (o["scale"] != null) t.localScale = (Vector3)Convert(o["scale"], typeof(Vector3), null, null);
            if (o["static"] != null) go.isStatic = (bool)o["static"];
            if (o["layer"] != null) go.layer = o["layer"].Type == JTokenType.String ? LayerMask.NameToLayer((string)o["layer"]) : (int)o["layer"];
            foreach (JObject c in (JArray)o["components"] ?? new JArray())
            {
                Type type = FindType((string)c["type"]);
                if (type == null || !typeof(Component).IsAssignableFrom(type)) { go.AddMissing(); continue; }
                Component comp = go.AddComponent(type);
                foreach (JProperty p in c.Properties())
                {
                    if (p.Name == "type") continue;
                    JProperty prop = p;
                    late.Add(() => SetMember(comp, prop.Name, prop.Value, roots));
                }
            }
            foreach (JObject ch in (JArray)o["children"] ?? new JArray()) Make(ch, t, asset, late, roots);
            if (o["active"] != null && !(bool)o["active"]) go.SetActive(false);
            return go;
        }

        static Type FindType(string fullName)
        {
            if (string.IsNullOrEmpty(fullName)) return null;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = a.GetType(fullName, false);
                if (t != null) return t;
            }
            return null;
        }

        void SetMember(object target, string member, JToken value, List<GameObject> roots)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                PropertyInfo p = t.GetProperty(member, all);
                // A writable property is set through its setter before a field of the same name is
                // looked for, and non-serialized members are written too. Unity's loading of a
                // script writes serialized fields only and runs no setter code.
                if (p != null && p.CanWrite) { p.SetValue(target, Convert(value, p.PropertyType, roots, this)); return; }
                FieldInfo f = t.GetField(member, all);
                if (f != null) { f.SetValue(target, Convert(value, f.FieldType, roots, this)); return; }
            }
            Debug.LogWarning("AssetBundle " + name + ": " + target.GetType().Name + " has no member '" + member + "'");
        }

        static float F(JToken a, int i, float def) { return a is JArray arr && arr.Count > i ? (float)arr[i] : def; }

        static object Convert(JToken v, Type type, List<GameObject> roots, AssetBundle bundle)
        {
            if (v == null || v.Type == JTokenType.Null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(Vector3)) return new Vector3(F(v, 0, 0), F(v, 1, 0), F(v, 2, 0));
            if (type == typeof(Vector2)) return new Vector2(F(v, 0, 0), F(v, 1, 0));
            if (type == typeof(Vector4)) return new Vector4(F(v, 0, 0), F(v, 1, 0), F(v, 2, 0), F(v, 3, 0));
            if (type == typeof(Quaternion)) return Quaternion.Euler(F(v, 0, 0), F(v, 1, 0), F(v, 2, 0));
            if (type == typeof(Color)) return new Color(F(v, 0, 0), F(v, 1, 0), F(v, 2, 0), F(v, 3, 1));
            if (type == typeof(LayerMask)) return (LayerMask)(int)v;
            if (type == typeof(Guid)) return Guid.Parse((string)v);
            if (type.IsEnum) return v.Type == JTokenType.String ? Enum.Parse(type, (string)v) : Enum.ToObject(type, (int)v);
            if (type.IsArray)
            {
                var arr = (JArray)v;
                Array a = Array.CreateInstance(type.GetElementType(), arr.Count);
                for (int i = 0; i < arr.Count; i++) a.SetValue(Convert(arr[i], type.GetElementType(), roots, bundle), i);
                return a;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (JToken x in (JArray)v) list.Add(Convert(x, type.GetGenericArguments()[0], roots, bundle));
                return list;
            }
            if (typeof(Object).IsAssignableFrom(type) && v is JObject r)
            {
                if (r["ref"] != null) return Ref((string)r["ref"], type, roots);
                if (r["asset"] != null) return bundle.LoadAsset((string)r["asset"], type == typeof(Object) ? typeof(GameObject) : type);
                if (typeof(Material).IsAssignableFrom(type)) return MakeMaterial(r, bundle);
            }
            return v.ToObject(type);
        }

        static Object Ref(string path, Type type, List<GameObject> roots)
        {
            string[] parts = path.Split('/');
            GameObject root = roots.FirstOrDefault(g => g.name == parts[0]);
            Transform t = root == null ? null : parts.Length == 1 ? root.transform : root.transform.Find(string.Join("/", parts.Skip(1)));
            if (t == null) { Debug.LogWarning("AssetBundle: no object at '" + path + "'"); return null; }
            if (type == typeof(GameObject)) return t.gameObject;
            return type == typeof(Object) ? t.gameObject : t.GetComponent(type);
        }

        static Material MakeMaterial(JObject m, AssetBundle bundle)
        {
            string shader = (string)m["shader"] ?? "Standard";
            var mat = new Material(Shader.Find(shader) ?? Shader.Named(shader, (bool?)m["supported"] ?? true)) { name = (string)m["name"] ?? shader };
            foreach (JProperty p in ((JObject)m["colors"] ?? new JObject()).Properties()) mat.SetColor(p.Name, (Color)Convert(p.Value, typeof(Color), null, null));
            foreach (JProperty p in ((JObject)m["floats"] ?? new JObject()).Properties()) mat.SetFloat(p.Name, (float)p.Value);
            foreach (JProperty p in ((JObject)m["textures"] ?? new JObject()).Properties()) mat.SetTexture(p.Name, bundle.LoadAsset<Texture2D>((string)p.Value));
            foreach (JToken k in (JArray)m["keywords"] ?? new JArray()) mat.EnableKeyword((string)k);
            return mat;
        }
    }
}
