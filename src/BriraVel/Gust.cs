/*
 * Reads a JSON object of gust settings, creates a host object in the given scene and attaches a
 * GustDriver whose fields are filled from the JSON with defaults and clamps. The cycle length is
 * then adjusted so at least one second of calm remains after the warning and the blow. If a bust
 * name is given, the scene's root hierarchies are searched for the first transform with that name,
 * and its Cheeks and Mouth children are recorded. Returns a one-line summary of the settings.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Newtonsoft.Json.Linq;

namespace BriraVel
{
    internal static class Gust
    {
        public static string Build(Scene scene, JObject o, string packDir)
        {
            var host = new GameObject("MapKitGust");
            // Moving the host puts it in the target scene rather than whichever scene is active.
            SceneManager.MoveGameObjectToScene(host, scene);
            var d = host.AddComponent<GustDriver>();
            d.Period = Mathf.Max(10f, F(o, "period", 45f));
            d.Offset = F(o, "offset", 0f);
            d.Warn = Mathf.Clamp(F(o, "warn", 3f), 1f, 10f);
            d.Blow = Mathf.Clamp(F(o, "blow", 3f), 0.5f, 15f);
            d.Push = F(o, "push", 30f);
            d.Speed = F(o, "speed", 9f);
            d.Ramp = Mathf.Max(0.05f, F(o, "ramp", 0.5f));
            d.Shelter = F(o, "shelter", 6f);
            d.Seed = o["seed"] != null ? (int)o["seed"] : 7;
            // Direction count defaults to 8 and is kept between 2 and 32.
            d.Dirs = Mathf.Clamp(o["dirs"] != null ? (int)o["dirs"] : 8, 2, 32);
            var cj = o["centre"] as JArray;
            d.Centre = cj != null && cj.Count == 3 ? new Vector3((float)cj[0], (float)cj[1], (float)cj[2]) : Vector3.zero;
            d.Ring = F(o, "ring", 120f);
            d.Height = F(o, "height", 20f);
            d.Lines = Mathf.Clamp(o["lines"] != null ? (int)o["lines"] : 55, 0, 55);
            d.Calm = Mathf.Clamp(o["calm"] != null ? (int)o["calm"] : 8, 0, 40);
            // Props and brace default to true and are off only when the JSON sets them false.
            d.Props = o["props"] == null || (bool)o["props"];
            d.Horn = o["horn"] != null ? (string)o["horn"] : "wind_horn";
            d.Sound = o["sound"] != null ? (string)o["sound"] : "gust";
            d.Brace = o["brace"] == null || (bool)o["brace"];
            d.Knock = F(o, "knock", 14f);
            d.Lift = F(o, "lift", 5f);
            d.BraceAnim = o["braceAnim"] != null ? (string)o["braceAnim"] : "GustBrace";
            d.PackDir = packDir;
            d.Calm0 = d.Period - d.Warn - d.Blow; // quiet time left after the warning and the blow.
            // Example: period 10, warn 10, blow 15 gives calm 10-10-15 = -15, so calm becomes 1
            // and the period grows to 1+10+15 = 26.
            if (d.Calm0 < 1f) { d.Calm0 = 1f; d.Period = d.Calm0 + d.Warn + d.Blow; }
            string bust = o["bust"] != null ? (string)o["bust"] : null;
            if (!string.IsNullOrEmpty(bust))
                foreach (var root in scene.GetRootGameObjects())
                {
                    // Roots are tried in order, and the loop stops at the first root holding a
                    // match.
                    var t = Find(root.transform, bust);
                    if (t == null) continue;
                    d.Bust = t;
                    d.Cheeks = t.Find("Cheeks");
                    d.Mouth = t.Find("Mouth");
                    // Inactive children are included, and only the first static renderer is
                    // logged.
                    foreach (var r in t.GetComponentsInChildren<Renderer>(true))
                        if (r.gameObject.isStatic) { AGDKit.Kit.Log("[mapkit] gust bust " + bust + " has a static renderer (" + r.name + "): batched meshes stay put while the bust moves"); break; }
                    break;
                }
            return "gust: every " + d.Period + " s (" + d.Warn + " s warning, " + d.Blow + " s blow, " + d.Push + " m/s^2 to " + d.Speed + " m/s, " + d.Dirs + " points, seed " + d.Seed
                + "), bust " + (d.Bust != null ? d.Bust.name + (d.Cheeks != null ? " with cheeks" : "") : bust == null ? "none" : "'" + bust + "' not found");
        }
        private static float F(JObject o, string k, float def) => o[k] != null ? (float)o[k] : def;
        private static Transform Find(Transform t, string name)
        {
            // Each node is checked before its children, so the shallowest match on the first
            // branch wins.
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++) { var f = Find(t.GetChild(i), name); if (f != null) return f; }
            return null;
        }
    }
}
