using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using AGDKit;
using Game;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BriraVel
{
    // Gives every destructible piece of a map an id of its own. The collapse driver looks each
    // piece up by its id in the destructible manager's history, but pieces placed from one prefab
    // several times, or loaded from a bundle without their ids, share an empty or equal id.
    internal static class Destructibles
    {
        /// <summary>
        /// A piece whose id is empty or already taken by an earlier piece gets one made from the
        /// scene's name and its path in the hierarchy, so every peer gives the same map the same
        /// ids.
        /// </summary>
        public static void Build(Scene scene, List<GameObject> all, string tag)
        {
            HashSet<Guid> taken = new HashSet<Guid>();
            int pieces = 0, set = 0;
            foreach (GameObject g in all)
            {
                DestructibleChild[] here = g.GetComponents<DestructibleChild>();
                for (int k = 0; k < here.Length; k++)
                {
                    DestructibleChild d = here[k];
                    if (d == null) continue;
                    pieces++;
                    if (d.DestructibleGuid == Guid.Empty || taken.Contains(d.DestructibleGuid))
                    {
                        // A second piece on the same object is told apart by its place there.
                        d.DestructibleGuid = Id(scene.name + ":" + PathOf(g.transform) + (k > 0 ? "#" + k : ""));
                        set++;
                    }
                    taken.Add(d.DestructibleGuid);
                }
            }
            Kit.Log(tag + "destructibles: " + pieces + " piece(s), " + set + " id(s) set");
        }

        // "Root[0]/Child[3]/Piece[1]": names with sibling indexes, so equal names stay apart.
        static string PathOf(Transform t)
        {
            string p = t.name + "[" + t.GetSiblingIndex() + "]";
            for (Transform up = t.parent; up != null; up = up.parent)
                p = up.name + "[" + up.GetSiblingIndex() + "]/" + p;
            return p;
        }

        static Guid Id(string text)
        {
            using (MD5 md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }
    }
}
