using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace AGDKit {
  /// <summary>Placeable registry: a mod registers an id -> factory, which builds the finished object from its world position, rotation and map-editor args.</summary>
  public static class MapPlaceables {
    const string Slot = "agd.placeables";
    /// <summary>the shared registry. It is hosted in the AppDomain so that separately loaded mods all see the one table. The name carries the mod id, so a placeable id is unique.</summary>
    static Dictionary<string, Func<Vector3, Quaternion, Dictionary<string, string>, GameObject>> Map {
      get {
        // A missing or differently typed slot gives null, and a fresh table is stored.
        var m = AppDomain.CurrentDomain.GetData(Slot) as Dictionary<string, Func<Vector3, Quaternion, Dictionary<string, string>, GameObject>>;
        if (m == null) { m = new Dictionary<string, Func<Vector3, Quaternion, Dictionary<string, string>, GameObject>>(); AppDomain.CurrentDomain.SetData(Slot, m); }
        return m;
      }
    }

    /// <summary>Register a placeable under Kit.ModId + ":" + name. Factory gets the world position, the rotation and the map-editor args, and returns the spawned object.</summary>
    public static void Register(string name, Func<Vector3, Quaternion, Dictionary<string, string>, GameObject> spawn) {
      string id = Kit.ModId + ":" + name;
      Map[id] = spawn;
      // Removal only happens if the entry is still this mod's own factory, so a later registration
      // under the same id is not removed.
      Kit.OnShutdown(() => {
        Func<Vector3, Quaternion, Dictionary<string, string>, GameObject> f;
        if (Map.TryGetValue(id, out f) && f == spawn) Map.Remove(id);
      });
      Kit.Log("placeable registered: " + id);
    }

    public static bool Has(string id) { return Map.ContainsKey(id); }
    /// <summary>
    /// Returns a copy, so callers may register or remove entries while iterating.
    /// </summary>
    public static IEnumerable<string> Ids { get { return new List<string>(Map.Keys); } }

    /// <summary>Spawn a registered placeable. Returns null if the id is not registered (mod not loaded) or the factory failed.</summary>
    public static GameObject Spawn(string id, Vector3 pos, Quaternion rot, Dictionary<string, string> args) {
      Func<Vector3, Quaternion, Dictionary<string, string>, GameObject> f;
      if (!Map.TryGetValue(id, out f)) return null;
      // A null args becomes an empty dictionary, so factories never see null.
      try { return f(pos, rot, args ?? new Dictionary<string, string>()); }
      catch (Exception e) { Kit.Warn("placeable " + id + " failed: " + e); return null; }
    }

    /// <summary>parse a float map-editor arg, with a fallback</summary>
    public static float Arg(Dictionary<string, string> args, string key, float fallback) {
      string v; float f;
      // InvariantCulture makes "1.5" parse the same on every locale; a missing key or an
      // unparsable value returns the fallback.
      return args != null && args.TryGetValue(key, out v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out f) ? f : fallback;
    }
  }
}
