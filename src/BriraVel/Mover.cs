/*
 * Reads a JSON array of mover entries, each naming a scene object, and attaches a MoverDriver
 * configured from the entry's keys, timing, spin, warning object, sound names and flags. Each
 * driven root gets a kinematic, interpolated Rigidbody, and it may also get a trigger hitbox whose
 * Damager fields are set by reflection and then read back. Build records one log piece per entry.
 * A failing entry is logged and its added parts are removed without stopping the remaining
 * entries. MakeHitbox is public and returns the hitbox collider, or null if the Damager did not
 * accept its values.
 */
using AGDKit;
using Hazards;
using Items;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BriraVel
{
    // Named scene roots animated along a timed key list. The driver moves the transform, the
    // hitbox is a trigger that pushes flat and hurts while travelling, or always when asked to.
    internal static class Mover
    {
        /// <summary>
        /// Returns a single line such as "movers: Gate 2 key(s), ...; #1 not an object".
        /// </summary>
        public static string Build(Scene scene, JArray list)
        {
            List<string> log = new List<string>();
            for (int i = 0; i < list.Count; i++)
            {
                JObject o = list[i] as JObject;
                if (o == null) { log.Add("#" + i + " not an object"); continue; }
                try { log.Add(One(scene, o)); }
                catch (Exception e) { log.Add("#" + i + " failed: " + e.Message); Kit.Error("movers #" + i + ": " + e); }
            }
            return "movers: " + string.Join("; ", log.ToArray());
        }
        static string One(Scene scene, JObject o)
        {
            string rootName = (string)o["root"], warnName = (string)o["warn"];
            if (string.IsNullOrEmpty(rootName)) return "no 'root'";
            Transform root = null, warn = null;
            // Depth-first over the roots in scene order; the first object with each name is kept.
            foreach (GameObject r in scene.GetRootGameObjects())
            {
                if (root == null) root = Find(r.transform, rootName);
                if (warn == null && !string.IsNullOrEmpty(warnName)) warn = Find(r.transform, warnName);
            }
            if (root == null) return "no '" + rootName + "' in the scene";
            // GetComponentInParent checks the root itself and every ancestor, so a NetworkObject
            // anywhere above it rejects the entry.
            if (root.GetComponentInParent<FishNet.Object.NetworkObject>() != null) return rootName + " is networked, movers only drive scene objects";
            // Only one driver per root; an entry naming an object already driven by any of these
            // three drivers is refused.
            if (root.GetComponent<MoverDriver>() != null || root.GetComponent<TramDriver>() != null || root.GetComponent<CraneDriver>() != null)
                return rootName + " is already driven";
            // Passive carry is a kinematic Rigidbody beside the trigger: the player CharacterController
            // bounces off a collider that moves inside it, a Rigidbody platform carries it by contact.
            Rigidbody rb = root.GetComponent<Rigidbody>();
            if (rb != null && !rb.isKinematic) return rootName + " has a physics Rigidbody, movers only drive static objects";
            if (root.gameObject.isStatic) Kit.Log("[mapkit] mover " + rootName + " is marked static: batched meshes stay put while the collider moves");

            MoverDriver d = root.gameObject.AddComponent<MoverDriver>();
            // True only when this method will create the body, so the catch removes a body it
            // added but never one the map already had.
            bool ownBody = rb == null;
            try
            {
                // Defaults are 3 for travel and 0 for hold, floored at 0.1 and 0. Each key
                // inherits them unless it sets its own value, with the same floors; a travel of -2
                // becomes 0.1.
                float travel = Mathf.Max(0.1f, F(o, "travel", 3f)), hold = Mathf.Max(0f, F(o, "hold", 0f));
                JArray keys = o["keys"] as JArray;
                if (keys != null)
                    foreach (JToken t in keys)
                    {
                        JObject k = t as JObject;
                        if (k == null) continue;
                        // An at or rot value that is not a three-number array falls back to zero.
                        d.Keys.Add(new MoverDriver.Key { At = V(k["at"], Vector3.zero), Rot = V(k["rot"], Vector3.zero), Travel = Mathf.Max(0.1f, F(k, "travel", travel)), Hold = Mathf.Max(0f, F(k, "hold", hold)) });
                    }
                // With no usable keys, a single zero key is added with hold at least 1, so hold 0
                // gives Hold 1.
                if (d.Keys.Count == 0) d.Keys.Add(new MoverDriver.Key { Travel = travel, Hold = Mathf.Max(1f, hold) });
                // Any ease value other than "linear" leaves the default, non-linear easing.
                d.Linear = o["ease"] != null && (string)o["ease"] == "linear";
                d.Offset = F(o, "offset", 0f);
                d.Spin = V(o["spin"], Vector3.zero);
                d.WarnLead = Mathf.Max(0f, F(o, "warnLead", 0f));
                d.Warn = warn;
                d.Bell = o["bell"] != null ? (string)o["bell"] : null;
                d.Loop = o["loop"] != null ? (string)o["loop"] : null;
                // Rest pose is captured before any movement, as the root stands in the loaded
                // scene.
                d.RestPos = root.position;
                d.RestRot = root.rotation;
                // A value that cannot be converted to bool throws, and the catch below undoes the
                // entry.
                d.Always = o["always"] != null && (bool)o["always"];
                d.Carry = o["carry"] != null && (bool)o["carry"];

                if (rb == null) rb = root.gameObject.AddComponent<Rigidbody>();
                rb.isKinematic = true;
                rb.interpolation = RigidbodyInterpolation.Interpolate;
                rb.useGravity = false;
                d.Body = rb;

                string hb = "no hitbox";
                JArray h = o["hitbox"] as JArray;
                // The array must hold exactly six numbers: centre x, y, z then size x, y, z, local
                // to the root. Any other length gives no hitbox.
                if (h != null && h.Count == 6)
                    hb = Hitbox(root, d, o, new Vector3((float)h[0], (float)h[1], (float)h[2]), new Vector3((float)h[3], (float)h[4], (float)h[5]));
                return root.name + " " + d.Keys.Count + " key(s), cycle " + d.Cycle.ToString("F1") + " s"
                    + (d.Spin != Vector3.zero ? ", spin " + d.Spin : "")
                    + ", " + hb + ", warn " + (warn != null ? warn.name : "none") + (d.Carry ? ", carries players" : "");
            }
            catch
            {
                // A bad value fails the entry with the root as it was: no driver, no added body.
                UnityEngine.Object.Destroy(d);
                if (ownBody && rb != null) UnityEngine.Object.Destroy(rb);
                // Rethrows so Build logs the entry as failed and continues with the next one.
                throw;
            }
        }
        // The hitbox is a trigger child of the driven root. On each hit its force point moves 20 m
        // behind the victim, on the flat line from the box centre, so the throw goes away from the mover.
        static string Hitbox(Transform root, MoverDriver d, JObject o, Vector3 centre, Vector3 size)
        {
            string info;
            // Hit stays null when the Damager read-back fails.
            d.Hit = MakeHitbox(root, o, centre, size, d.Always, out info);
            return info;
        }
        public static Collider MakeHitbox(Transform root, JObject o, Vector3 centre, Vector3 size, bool always, out string log)
        {
            // Defaults are damage 20, force 180 and upward force 120.
            float damage = F(o, "damage", 20f), force = F(o, "force", 180f), up = F(o, "up", 120f);
            Item source = null;
            // Any lookup exception leaves source null, and the Damager's item field is then left
            // unset.
            try { source = Kit.FindItem("Train"); } catch (Exception) { }
            GameObject box = new GameObject("MoverHitbox");
            // The box stays inactive while the Damager is configured, and is activated only after
            // the read-back below passes.
            box.SetActive(false);
            box.transform.SetParent(root, false);
            box.transform.localPosition = centre;
            BoxCollider col = box.AddComponent<BoxCollider>();
            col.isTrigger = true;
            col.size = size;
            // The force point is a sibling of the box under the root, so moving it on each hit
            // leaves the collider in place.
            Transform from = new GameObject("MoverKnockFrom").transform;
            from.SetParent(root, false);
            from.localPosition = centre;
            Damager dm = box.AddComponent<Damager>();
            Reflect.Set(dm, "mainCollider", col);
            Reflect.Set(dm, "active", true);
            Reflect.Set(dm, "kill", false);
            Reflect.Set(dm, "damage", damage);
            Reflect.Set(dm, "forceMagnitude", force);
            Reflect.Set(dm, "upwardForce", up);
            Reflect.Set(dm, "flattenForce", true);
            Reflect.Set(dm, "includeRagdolls", true);
            Reflect.Set(dm, "forcePoint", from);
            Reflect.Set(dm, "forceType", Damager.ForceType.AwayFromSelf);
            if (source != null) Reflect.Set(dm, "item", source);
            Transform boxT = box.transform;
            dm.OnHitCharacter += victim => {
                try
                {
                    Vector3 p = victim.transform.position;
                    Vector3 t = p - boxT.position;
                    // Example: a victim offset (3, 5, 4) from the box centre gives the flat
                    // direction (0.6, 0, 0.8), and the force point lands at the victim minus (12,
                    // 0, 16). Closer than 0.1 m on the flat, the box's forward is used instead.
                    t.y = 0;
                    if (t.sqrMagnitude < 0.01f) t = boxT.forward;
                    t.Normalize();
                    from.position = p - t * 20f;
                }
                catch (Exception) { }
            };
            object kill = Reflect.Get<object>(dm, "kill"), dmg = Reflect.Get<object>(dm, "damage");
            // Both the kill and damage fields are read back after being set; a non-bool kill, a
            // true kill, or a damage more than 0.01 off from the requested value all reject the
            // box.
            if (!(kill is bool) || (bool)kill || !(dmg is float) || Mathf.Abs((float)dmg - damage) > 0.01f)
            {
                // If the Damager fields did not take, the box could kill outright; no box at all is safer.
                UnityEngine.Object.Destroy(box);
                log = "Damager fields did not take (kill " + kill + ", damage " + dmg + "): no hit";
                return null;
            }
            box.SetActive(true);
            log = "hitbox " + size + " at " + centre + ", damage " + damage + ", force " + force + " + up " + up + (always ? ", always" : ", while travelling");
            return col;
        }
        /// <summary>
        /// Pre-order depth-first search that includes t itself and returns the first match.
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
        /// <summary>
        /// A missing key gives def; a present value that cannot convert to float throws and fails
        /// the entry.
        /// </summary>
        static float F(JObject o, string k, float def) { return o[k] != null ? (float)o[k] : def; }
        static Vector3 V(JToken t, Vector3 def)
        {
            JArray a = t as JArray;
            // Anything other than a three-element array, including null, gives def.
            return a != null && a.Count == 3 ? new Vector3((float)a[0], (float)a[1], (float)a[2]) : def;
        }
    }
}
