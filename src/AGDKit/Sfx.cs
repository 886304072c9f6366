using System;
using System.Collections.Generic;
using FMOD;
using FMODUnity;
using UnityEngine;

namespace AGDKit {
  /// <summary>Play-your-own-sounds, on the game's bus, through FMOD Core. Sounds are decoded once, cached, and tracked by the kit (released on shutdown).
  /// Pass a path relative to your mod folder, e.g. "Sounds/brass.ogg".</summary>
  public static class Sfx {
    public const string DiegeticBus = "bus:/SFX/SFX_Diegetic";
    public const string UiBus = "bus:/SFX/SFX_UI";
    static readonly Dictionary<string, Sound> _sounds = new Dictionary<string, Sound>();
    static readonly Dictionary<string, ChannelGroup> _groups = new Dictionary<string, ChannelGroup>();
    static bool _hooked;

    /// <summary>
    /// Returns a cached Sound per path and mode; on a missing file or a createSound failure it
    /// returns a Sound without a handle, so callers must check hasHandle before playing.
    /// </summary>
    public static Sound Load(string relative, bool threeD = true) {
      // The mode is part of the key, because the same file loaded 2D and 3D gives two separate
      // FMOD sounds.
      string key = relative + (threeD ? "|3d" : "|2d");
      Sound s;
      if (_sounds.TryGetValue(key, out s)) return s;
      string path = Kit.Asset(relative);
      if (!System.IO.File.Exists(path)) { Kit.Warn("missing sound " + path); return s; }
      MODE mode = MODE.LOOP_OFF | MODE.CREATESAMPLE | (threeD ? MODE._3D | MODE._3D_LINEARSQUAREROLLOFF : MODE._2D);
      RESULT r = RuntimeManager.CoreSystem.createSound(path, mode, out s);
      if (r != RESULT.OK) { Kit.Warn("FMOD createSound " + relative + ": " + r); return s; }
      // Full volume within 2 units, fading by linear-square rolloff to silence at 60; PlayLoop
      // overrides this per channel.
      if (threeD) s.set3DMinMaxDistance(2f, 60f);
      _sounds[key] = s;
      // The cleanup is hooked once, when the first sound is cached; the flag is cleared on
      // shutdown so a later load hooks again.
      if (!_hooked) { _hooked = true; Kit.OnShutdown(() => {
        foreach (var v in _sounds.Values) v.release();
        foreach (var k in _groups.Keys) RuntimeManager.GetBus(k).unlockChannelGroup();
        _sounds.Clear(); _groups.Clear(); _hooked = false;
      }); }
      return s;
    }

    /// <summary>
    /// Resolves a Studio bus to its Core channel group; if that fails, sounds play on the master
    /// group.
    /// </summary>
    static ChannelGroup Group(string bus) {
      ChannelGroup g;
      if (_groups.TryGetValue(bus, out g)) return g;
      try {
        var b = RuntimeManager.GetBus(bus);
        // The channel group exists only once the bus is locked and the command is flushed to the
        // Studio system, so getChannelGroup works only after both.
        b.lockChannelGroup();
        RuntimeManager.StudioSystem.flushCommands();
        if (b.getChannelGroup(out g) == RESULT.OK) { _groups[bus] = g; return g; }
        // No group came of the lock, so it is let go again.
        b.unlockChannelGroup();
      } catch (Exception e) { Kit.Warn("bus " + bus + ": " + e.Message); }
      RuntimeManager.CoreSystem.getMasterChannelGroup(out g);   // fallback
      return g;
    }

    /// <summary>One-shot at a world position (3D).</summary>
    public static Channel Play(string relative, Vector3 position, float volume = 1f, float pitch = 1f) {
      Channel ch = new Channel();
      Sound s = Load(relative, true);
      if (!s.hasHandle()) return ch;
      var core = RuntimeManager.CoreSystem;
      // Starts paused so position, volume and pitch are set before anything is heard.
      core.playSound(s, Group(DiegeticBus), true, out ch);
      var p = new VECTOR { x = position.x, y = position.y, z = position.z }; var v = new VECTOR();
      ch.set3DAttributes(ref p, ref v);
      ch.setVolume(volume); ch.setPitch(pitch); ch.setPaused(false);
      return ch;
    }

    /// <summary>A continuous loop at a world position (3D) that you can stop later. For the small one-shots use Play.</summary>
    public static Channel PlayLoop(string relative, Vector3 position, float volume = 1f, float minDist = 4f, float maxDist = 45f) {
      Channel ch = new Channel();
      Sound s = Load(relative, true);
      if (!s.hasHandle()) return ch;
      RuntimeManager.CoreSystem.playSound(s, Group(DiegeticBus), true, out ch);
      // A loop count of -1 repeats forever.
      ch.setMode(MODE.LOOP_NORMAL); ch.setLoopCount(-1);
      ch.set3DMinMaxDistance(minDist, maxDist);
      SetPosition(ch, position);
      ch.setVolume(volume); ch.setPaused(false);
      return ch;   // running forever until stopped: keep the handle and Channel.stop it when the source goes away
    }

    /// <summary>Move a playing (3D) channel to a world position: call each frame to mirror a moving object.</summary>
    public static void SetPosition(Channel ch, Vector3 position) {
      var p = new VECTOR { x = position.x, y = position.y, z = position.z }; var v = new VECTOR();
      ch.set3DAttributes(ref p, ref v);
    }

    /// <summary>
    /// A stale or stopped channel reports an error or false, so this returns false rather than
    /// throwing.
    /// </summary>
    public static bool IsPlaying(Channel ch) { bool p; return ch.hasHandle() && ch.isPlaying(out p) == RESULT.OK && p; }

    /// <summary>One-shot, unspatialized (UI / global).</summary>
    public static Channel Play2D(string relative, float volume = 1f, float pitch = 1f) {
      Channel ch = new Channel();
      Sound s = Load(relative, false);
      if (!s.hasHandle()) return ch;
      RuntimeManager.CoreSystem.playSound(s, Group(UiBus), true, out ch);
      ch.setVolume(volume); ch.setPitch(pitch); ch.setPaused(false);
      return ch;
    }
  }
}
