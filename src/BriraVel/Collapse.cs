/*
 * Builds each collapse entry of a JSON array through One, inside its own try/catch, and joins the
 * per-entry results into one log line, so one bad entry does not stop the others. One validates
 * root, supports, mode and need, and gathers the DestructibleChild pieces under each support. It
 * rejects roots that are networked, already carry a MoverDriver, TramDriver or CraneDriver, or
 * have a non-kinematic Rigidbody. Only then does it create a CollapseDriver holding the groups and
 * the root's rest pose, make the root's Rigidbody kinematic and interpolated, and optionally add a
 * disabled hitbox.
 */
using System;
using System.Collections.Generic;
using AGDKit;
using Game;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BriraVel
{
    // `collapse`: a structure that comes down once enough of its destructible supports are destroyed.
    //
    // JSON, one structure per entry:
    //   { "kind": "collapse", "mode": "fall", "root": "Large House CS",
    //     "supports": ["LargeHouseCS_Destructible_Z_R2", "LargeHouseCS_Destructible_Z_R1"], "need": 2,
    //     "drop": 40, "tilt": [0,-75,30], "seconds": 2,
    //     "hitbox": [0,1.0,0,2.9,2.0,0.3], "sound": "collapse", "dust": "Towers CS High poly"
    //   }
    // supports name objects holding DestructibleChild pieces (children included); need defaults to all of
    // them; mode "sag" drops the root whole (drop default 2.5), mode "fall" uses drop default 40;
    // `hitbox` gives an optional collider's center and size.
    internal static class Collapse
    {
        public static string Build(UnityEngine.SceneManagement.Scene scene, JArray list, string packDir)
        {
            var log = new List<string>();
            for (int i = 0; i < list.Count; i++)
            {
                // Entries that are not objects are logged by their index and skipped.
                JObject o = list[i] as JObject;
                if (o == null) { log.Add("#" + i + " not an object"); continue; }
                try { log.Add(One(scene, o, packDir, i)); }
                catch (Exception e) { log.Add("#" + i + " failed: " + e.Message); Kit.Error("collapse #" + i + ": " + e); }
            }
            return "collapse: " + string.Join("; ", log.ToArray());
        }

        static string One(UnityEngine.SceneManagement.Scene scene, JObject o, string packDir, int index)
        {
            string rootName = o["root"] != null ? (string)o["root"] : null;
            JArray supports = o["supports"] as JArray;
            if (string.IsNullOrEmpty(rootName)) return "no 'root'";
            if (supports == null || supports.Count == 0) return rootName + ": no 'supports'";
            string mode = o["mode"] != null ? (string)o["mode"] : "sag";
            if (mode != "sag" && mode != "fall") return rootName + ": mode must be sag or fall, got '" + mode + "'";
            // The token must be a JSON integer: 2.0 is rejected because its type is Float.
            if (o["need"] != null && o["need"].Type != JTokenType.Integer) return rootName + ": need must be a whole number";
            int need = o["need"] != null ? (int)o["need"] : supports.Count;
            // With three supports, need can be 1, 2 or 3.
            if (need < 1 || need > supports.Count) return rootName + ": need must be 1.." + supports.Count + ", got " + need;

            // the pieces: one array per support, found anywhere in the scene
            var groups = new List<DestructibleChild[]>();
            int found = 0;
            var missing = new List<string>();
            foreach (JToken t in supports)
            {
                string path = (string)t;
                Transform piece = null;
                // The first root containing the name wins; later roots are skipped once a piece is
                // found.
                foreach (GameObject r in scene.GetRootGameObjects()) if (piece == null) piece = Find(r.transform, path);
                // Passing true also counts pieces on inactive objects.
                DestructibleChild[] kids = piece != null ? piece.GetComponentsInChildren<DestructibleChild>(true) : new DestructibleChild[0];
                if (kids.Length == 0) missing.Add(path);
                // Groups keep the order of the supports list, one array per name.
                groups.Add(kids);
                found += kids.Length;
            }
            // If any support has no pieces, the whole entry fails before the scene is touched.
            if (missing.Count > 0) return rootName + ": no destructible pieces in " + string.Join(", ", missing.ToArray());

            Transform root = null;
            foreach (GameObject r in scene.GetRootGameObjects()) if (root == null) root = Find(r.transform, rootName);
            if (root == null) return "no '" + rootName + "' in the scene";
            // GetComponentInParent checks the root itself as well as its ancestors.
            if (root.GetComponentInParent<FishNet.Object.NetworkObject>() != null) return rootName + " is networked, collapse only drives scene objects";
            if (root.GetComponent<MoverDriver>() != null || root.GetComponent<TramDriver>() != null || root.GetComponent<CraneDriver>() != null)
                return rootName + " is already driven";
            Rigidbody existing = root.GetComponent<Rigidbody>();
            if (existing != null && !existing.isKinematic) return rootName + " has a physics Rigidbody, collapse only drives static objects";
            // Only a warning; the entry still goes ahead.
            if (root.gameObject.isStatic) Kit.Log("[mapkit] collapse root " + rootName + " is marked static: batched meshes stay put while the collider moves");
            // The numbers are read once before anything is made, so a bad one fails the entry
            // with the scene unchanged.
            F(o, "drop", 0f); F(o, "seconds", 0f); F(o, "shake", 0f); F(o, "shakeRange", 0f); V(o["tilt"], Vector3.zero);
            if (o["hitbox"] is JArray six && six.Count == 6)
            {
                // Discarding the cast still forces each number to convert, so a bad value throws
                // here.
                foreach (JToken n in six) _ = (float)n;
                F(o, "damage", 0f); F(o, "force", 0f); F(o, "up", 0f);
            }

            var go = new GameObject("AGD_Collapse_" + rootName);
            SceneManager.MoveGameObjectToScene(go, scene);
            var driver = go.AddComponent<CollapseDriver>();
            driver.Index = index;
            driver.Root = root;
            driver.Groups = groups.ToArray();
            driver.Need = need;
            driver.Fall = mode == "fall";
            // "fall" defaults to a 40 m drop and 2 s, "sag" to 2.5 m and 1.5 s; Seconds never goes
            // below 0.1.
            driver.Drop = F(o, "drop", driver.Fall ? 40f : 2.5f);
            driver.Tilt = V(o["tilt"], Vector3.zero);
            driver.Seconds = Mathf.Max(0.1f, F(o, "seconds", driver.Fall ? 2f : 1.5f));
            driver.Shake = F(o, "shake", 0.3f);
            driver.ShakeRange = F(o, "shakeRange", 15f);
            driver.Sound = o["sound"] != null ? (string)o["sound"] : "collapse";
            driver.PackDir = packDir;
            string dust = o["dust"] != null ? (string)o["dust"] : null;
            // Falls back to the root when dust is empty or not found under it.
            driver.DustAt = !string.IsNullOrEmpty(dust) ? (Find(root, dust) ?? root) : root;
            // The rest pose and active state are captured before the Rigidbody is added or
            // changed.
            driver.RestPos = root.position;
            driver.RestRot = root.rotation;
            driver.RestActive = root.gameObject.activeSelf;
            Rigidbody body = root.GetComponent<Rigidbody>();
            // A kinematic Rigidbody already on the root is reused, since dynamic ones were
            // rejected above.
            if (body == null) body = root.gameObject.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.useGravity = false;
            driver.Body = body;

            // the optional hitbox on the root
            string hitInfo = "no hitbox";
            JArray hb = o["hitbox"] as JArray;
            if (hb != null && hb.Count == 6)
            {
                // The first three numbers are the hitbox center and the last three its size.
                driver.Hit = Mover.MakeHitbox(root, o, new Vector3((float)hb[0], (float)hb[1], (float)hb[2]), new Vector3((float)hb[3], (float)hb[4], (float)hb[5]), false, out hitInfo);
                if (driver.Hit != null) driver.Hit.enabled = false;   // starts disabled
            }

            // The "need of" part appears only when fewer than all supports are needed.
            return rootName + " " + mode + " on " + (need < supports.Count ? need + " of " : "") + supports.Count + " group(s) / "
                   + found + " piece(s), drop " + driver.Drop.ToString("0.0") + " m, " + driver.Seconds.ToString("0.0") + " s, " + hitInfo;
        }

        /// <summary>
        /// Depth-first search returning the first transform with this name, or null.
        /// </summary>
        static Transform Find(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform r = Find(t.GetChild(i), name);
                if (r != null) return r;
            }
            return null;
        }
        static float F(JObject o, string k, float def) { return o[k] != null ? (float)o[k] : def; }
        /// <summary>
        /// Anything but a three-element array gives def.
        /// </summary>
        static Vector3 V(JToken t, Vector3 def)
        {
            JArray a = t as JArray;
            return a != null && a.Count == 3 ? new Vector3((float)a[0], (float)a[1], (float)a[2]) : def;
        }
    }
}
