using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Lamplighter;

/// <summary>
/// The model and sounds ship inside the dll as embedded resources.
/// </summary>
internal static class Assets
{
    internal static GameObject Model { get; private set; }

    /// <summary>
    /// Each sound is the list of clips that share its name.
    /// </summary>
    internal static readonly Dictionary<string, List<AudioClip>> Sounds = new();

    private static readonly System.Random Rng = new();

    public static void Load()
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();

            using (var stream = Res("lamplighter"))
            {
                var bundle = stream != null ? AssetBundle.LoadFromStream(stream) : null;
                // Without the bundle, Load returns before any sound is read, so Sounds stays
                // empty.
                if (bundle == null) { Plugin.Log.LogError("Lamplighter: the embedded bundle is missing."); return; }
                Model = bundle.LoadAsset<GameObject>("LamplighterModel");
            }

            // Every wav in the dll is a sound: "fire" for one clip, "fire_3" for one of several.
            foreach (var name in asm.GetManifestResourceNames())
            {
                if (!name.EndsWith(".wav")) continue;
                // Strips the "Lamplighter." prefix and the 4-character ".wav" suffix, so
                // "Lamplighter.fire_3.wav" gives the key "fire_3".
                var key = name.Substring("Lamplighter.".Length, name.Length - "Lamplighter.".Length - 4);
                // Trailing digits, then underscores, are dropped, so "fire_3" and "fire" both
                // group under "fire"; a name made only of digits groups under the empty word.
                var word = key.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9').TrimEnd('_');
                // Res adds the prefix back, so the key plus ".wav" reopens the same resource; a
                // clip that fails to read is skipped without stopping the others.
                var clip = Wav.Load(Res(key + ".wav"), "Lamplighter_" + key);
                if (clip == null) continue;
                if (!Sounds.TryGetValue(word, out var list)) Sounds[word] = list = new List<AudioClip>();
                list.Add(clip);
            }

            Plugin.Log.LogInfo($"Lamplighter: assets loaded (model {(Model != null)}, {Sounds.Count} sounds).");
        }
        catch (Exception e) { Plugin.Log.LogError($"Lamplighter: assets failed to load: {e}"); }
    }

    internal static AudioClip Sound(string word, System.Random rnd = null)
    {
        // Null for an unknown word or an empty list, so callers must handle a missing sound.
        if (!Sounds.TryGetValue(word, out var list) || list.Count == 0) return null;
        // Callers may pass their own generator for repeatable picks; otherwise the shared one is
        // used.
        return list[(rnd ?? Rng).Next(list.Count)];
    }

    private static Stream Res(string name) =>
        Assembly.GetExecutingAssembly().GetManifestResourceStream("Lamplighter." + name);
}
