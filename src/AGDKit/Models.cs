using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace AGDKit
{
    // Materials in the game's pipeline (URP) and meshes read from the mod folder.
    public static class Models
    {
        /// <summary>
        /// A new URP/Lit material. Emission is switched on only for a colour that is not black.
        /// </summary>
        public static Material Material(Color color, Texture2D map = null, float smoothness = 0.5f, float metallic = 0f,
            Color emission = default, Texture2D emissionMap = null)
        {
            Material m = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            m.SetColor("_BaseColor", color);
            m.SetTexture("_BaseMap", map);
            m.SetFloat("_Smoothness", smoothness);
            m.SetFloat("_Metallic", metallic);
            if (emission.r > 0f || emission.g > 0f || emission.b > 0f)
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", emission);
                m.SetTexture("_EmissionMap", emissionMap);
            }
            return m;
        }

        /// <summary>
        /// A Wavefront OBJ from the mod folder as a template under Kit.Templates: positions,
        /// texture coordinates, normals and faces (polygons are fanned into triangles); objects,
        /// groups, smoothing and materials are ignored. A missing file or a face naming a vertex
        /// the file lacks throws, with the file and line in the message.
        /// </summary>
        public static GameObject LoadObj(string relative, Material material)
        {
            string path = Kit.Asset(relative);
            if (!File.Exists(path)) throw new FileNotFoundException("no model file " + path, path);
            List<Vector3> vs = new List<Vector3>();
            List<Vector2> vts = new List<Vector2>();
            List<Vector3> vns = new List<Vector3>();
            // One entry per triangle corner: position, texture and normal index (-1 = none), line.
            List<int[]> corners = new List<int[]>();
            string[] lines = File.ReadAllLines(path);
            for (int n = 0; n < lines.Length; n++)
            {
                string[] p = lines[n].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0) continue;
                try
                {
                    switch (p[0])
                    {
                        case "v": vs.Add(new Vector3(F(p[1]), F(p[2]), F(p[3]))); break;
                        case "vt": vts.Add(new Vector2(F(p[1]), p.Length > 2 ? F(p[2]) : 0f)); break;
                        case "vn": vns.Add(new Vector3(F(p[1]), F(p[2]), F(p[3]))); break;
                        case "f":
                            if (p.Length < 4) throw new FormatException("a face needs three corners");
                            // A polygon a b c d becomes a b c and a c d.
                            for (int i = 3; i < p.Length; i++)
                            {
                                corners.Add(Corner(p[1], vs.Count, vts.Count, vns.Count, n));
                                corners.Add(Corner(p[i - 1], vs.Count, vts.Count, vns.Count, n));
                                corners.Add(Corner(p[i], vs.Count, vts.Count, vns.Count, n));
                            }
                            break;
                    }
                }
                catch (Exception e) { throw new FormatException(path + " line " + (n + 1) + ": " + e.Message, e); }
            }

            // Corners that share all three indices share one vertex.
            Dictionary<string, int> seen = new Dictionary<string, int>();
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<Vector3> normals = new List<Vector3>();
            int[] tris = new int[corners.Count];
            bool allNormals = true;
            for (int i = 0; i < corners.Count; i++)
            {
                int[] c = corners[i];
                // Indexes are checked once the whole file is read, so a face may come before its
                // vertices.
                if (c[0] >= vs.Count || c[1] >= vts.Count || c[2] >= vns.Count)
                    throw new FormatException(path + " line " + (c[3] + 1) + ": the face names a vertex, texture coordinate or normal the file lacks ("
                        + vs.Count + " v, " + vts.Count + " vt, " + vns.Count + " vn)");
                string key = c[0] + "/" + c[1] + "/" + c[2];
                int at;
                if (!seen.TryGetValue(key, out at))
                {
                    at = verts.Count;
                    seen[key] = at;
                    verts.Add(vs[c[0]]);
                    uvs.Add(c[1] >= 0 ? vts[c[1]] : Vector2.zero);
                    normals.Add(c[2] >= 0 ? vns[c[2]] : Vector3.zero);
                    if (c[2] < 0) allNormals = false;
                }
                tris[i] = at;
            }

            Mesh mesh = new Mesh();
            mesh.name = Path.GetFileNameWithoutExtension(path);
            mesh.vertices = verts.ToArray();
            if (vts.Count > 0) mesh.uv = uvs.ToArray();
            mesh.triangles = tris;
            // The file's normals are kept only when every corner has one.
            if (vns.Count > 0 && allNormals) mesh.normals = normals.ToArray();
            else mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            GameObject go = new GameObject(mesh.name);
            go.transform.SetParent(Kit.Templates, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = material != null ? material : Material(Color.white);
            return go;
        }

        static float F(string s) { return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture); }

        /// <summary>
        /// One face corner, "v", "v/vt", "v//vn" or "v/vt/vn", as 0-based indexes. A negative index
        /// counts back from the last one read so far.
        /// </summary>
        static int[] Corner(string s, int nv, int nvt, int nvn, int line)
        {
            string[] ix = s.Split('/');
            return new[]
            {
                Index(ix[0], nv),
                ix.Length > 1 && ix[1].Length > 0 ? Index(ix[1], nvt) : -1,
                ix.Length > 2 && ix[2].Length > 0 ? Index(ix[2], nvn) : -1,
                line
            };
        }

        static int Index(string s, int count)
        {
            int i = int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (i == 0) throw new FormatException("index 0 in " + s);
            // Out of range stays out of range: int.MaxValue is never a valid index.
            return i > 0 ? i - 1 : (count + i >= 0 ? count + i : int.MaxValue);
        }
    }
}
