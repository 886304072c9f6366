/*
 * Checks the kit's own building blocks inside a World harness that Kit() starts: shutdown hooks,
 * the reflection helpers that read and write private fields, and the OBJ model loader. Each test
 * builds its input in place, either a small class pair or OBJ text written to the mod folder. It
 * then asserts on returned values and on the log lines the World records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AGDKit;
using UnityEngine;
using Xunit;

namespace BriraVel.Tests
{
    // The rules of the kit's own classes that the map kit's sections rest on.
    public class KitTests
    {
        /// <summary>
        /// Health declares _hp as private, so the reflection test expects Reflect to find a private
        /// field declared on Knight's base class.
        /// </summary>
        class Health { int _hp = 3; }
        class Knight : Health { public string Title { get; set; } }

        [Fact]
        public void ShutdownRunsHooksNewestFirstPastAFailure()
        {
            using (var w = new World().Kit())
            {
                var order = new List<int>();
                GameObject host = Kit.Host;
                // Hooks are registered as 1, a throwing one, then 3. The expected order { 3, 1 }
                // means they run newest first, and the throwing hook is logged and passed over
                // rather than stopping the rest.
                Kit.OnShutdown(() => order.Add(1));
                Kit.OnShutdown(() => throw new InvalidOperationException("hook two broke"));
                Kit.OnShutdown(() => order.Add(3));
                Kit.Shutdown();
                Assert.Equal(new[] { 3, 1 }, order);
                Assert.True(w.Logged("[BriraVel] shutdown hook failed: System.InvalidOperationException: hook two broke"));
                Assert.Null(Kit.Context);
                // A destroyed Unity object only compares as false after a frame, so one step runs
                // before the host is checked.
                w.Step(0.05f);
                Assert.False(host);
                // the hooks are gone with the first shutdown
                w.Kit();
                // Starting the kit again and shutting down leaves order at two entries, so no hook
                // from the first run survived.
                Kit.Shutdown();
                Assert.Equal(2, order.Count);
            }
        }

        [Fact]
        public void ReflectWarnsOnMissingOrWrongTypeAndGetThrowsOnWrongType()
        {
            using (var w = new World().Kit())
            {
                var k = new Knight();
                // Only this first Set takes effect; the unknown field and the string given to an
                // int field each log a message and leave _hp at 7.
                Reflect.Set(k, "_hp", 7);
                Reflect.Set(k, "_mana", 1);
                Reflect.Set(k, "_hp", "lots");
                Assert.Equal(7, Reflect.Get<int>(k, "_hp"));
                Assert.True(w.Logged("Knight has no _mana"));
                Assert.True(w.Logged("Knight._hp not set to String"));
                Assert.False(Reflect.Has(k, "_mana"));
                // A missing field reads as the type's default, 0, while reading an existing field
                // as the wrong type throws.
                Assert.Equal(0, Reflect.Get<int>(k, "_mana"));
                Assert.Throws<InvalidCastException>(() => Reflect.Get<string>(k, "_hp"));
            }
        }

        [Fact]
        public void ObjQuadsSlashesAndNegativeIndicesBecomeATemplateMesh()
        {
            using (var w = new World().Kit())
            {
                // There are four vertices, four uvs and one normal. The quad uses negative indices
                // that count back from the last entry, so -4 is vertex 1 and -1 is normal 1; the
                // triangle leaves its uv slot empty. The mtllib, o, g, usemtl and s lines must be
                // passed over.
                File.WriteAllText(Path.Combine(w.ModDir, "tile.obj"), string.Join("\n",
                    "# a tile", "mtllib tile.mtl", "o Tile", "v 0 0 0", "v 1 0 0", "v 1 1 0", "v 0 1 0",
                    "vt 0 0", "vt 1 0", "vt 1 1", "vt 0 1", "vn 0 0 1", "g face", "usemtl stone", "s off",
                    "f -4/1/-1 -3/2/-1 -2/3/-1 -1/4/-1", "f 1//1 3//1 2//1"));
                GameObject go = Models.LoadObj("tile.obj", null);
                Mesh m = go.GetComponent<MeshFilter>().sharedMesh;
                // The quad fans into 0,1,2 and 0,2,3, and the triangle adds three vertices of its
                // own (4,5,6), so corners are never shared between faces.
                Assert.Equal(new[] { 0, 1, 2, 0, 2, 3, 4, 5, 6 }, m.triangles);
                Assert.Equal(new Vector3(0, 1, 0), m.vertices[3]);
                Assert.Equal(new Vector2(1, 1), m.uv[2]);
                Assert.All(m.normals, n => Assert.Equal(Vector3.forward, n));
                // All corners lie in the z = 0 plane, so the bounds are 1 × 1 × 0.
                Assert.Equal(new Vector3(1, 1, 0), m.bounds.size);
                // The model is placed under the kit's template parent, and with no material given
                // its colour is white.
                Assert.Same(Kit.Templates, go.transform.parent);
                Assert.Equal(Color.white, go.GetComponent<MeshRenderer>().sharedMaterial.GetColor("_BaseColor"));
            }
        }

        [Theory]
        [InlineData("f 1 2 5")]
        [InlineData("f -9 1 2")]
        public void ObjFaceNamingAMissingVertexThrowsWithFileAndLine(string face)
        {
            using (var w = new World().Kit())
            {
                File.WriteAllText(Path.Combine(w.ModDir, "bad.obj"), "v 0 0 0\nv 1 0 0\n" + face + "\n");
                var e = Assert.Throws<FormatException>(() => Models.LoadObj("bad.obj", null));
                Assert.Contains("bad.obj line 3", e.Message);
            }
        }
    }
}
