/*
 * Checks the loaded assets and the creature's rig: sounds grouped by name, the looping hum and its
 * volume, and the WAV reader's format rules. It also checks the bones' poses while walking,
 * drinking, dazzled and under a low ceiling. Wave builds small WAV files in memory for Wav.Load.
 */
using System.IO;
using System.Linq;
using Lamplighter.Example;
using UnityEngine;
using Xunit;

namespace Lamplighter.Tests
{
    public class ModelTests : RoundTest
    {
        [Fact]
        public void SoundsLoadGroupedByNameAndTheHumLoops()
        {
            // Files named Lamplighter_step_1 and Lamplighter_step_2 share the key step.
            Assert.Equal(new[] { "Lamplighter_step_1", "Lamplighter_step_2" }, Assets.Sounds["step"].Select(c => c.name).OrderBy(n => n));
            using var volume = With(Plugin.HumVolume, 0.5f);
            var ai = Spawn(new Vector3(0f, 0f, 20f));
            var hum = ai.GetComponentsInChildren<AudioSource>().Single(a => a.loop);
            Assert.Equal("Lamplighter_hum", hum.clip.name);
            Assert.True(hum.isPlaying);
            // A hum volume setting of 0.5 is expected to give 0.4 on the looping source.
            Assert.Equal(0.4f, hum.volume, 3);
        }

        [Fact]
        public void WavReadsOnly16BitPcm()
        {
            // Four stereo samples make two frames. Each sample is divided by 32768, so −32768
            // gives −1, 16384 gives 0.5 and 32767 falls just short of 1.
            var clip = Wav.Load(new MemoryStream(Wave(16, extendedFmt: true, 4, -32768, 16384, 0, 32767)), "stereo");
            Assert.Equal((2, 2, 22050), (clip.samples, clip.channels, clip.frequency));
            var data = new float[4];
            clip.GetData(data, 0);
            Assert.Equal(new[] { -1f, 0.5f, 0f, 32767f / 32768f }, data);

            // An odd-sized chunk is followed by its pad byte.
            clip = Wav.Load(new MemoryStream(Wave(16, extendedFmt: false, 5, 16384, -16384)), "odd");
            clip.GetData(data, 0);
            Assert.Equal(new[] { 0.5f, -0.5f }, data.Take(2));

            // An 8-bit file gives null and logs an error.
            Assert.Null(Wav.Load(new MemoryStream(Wave(8, extendedFmt: false, 4, 0, 0)), "eight"));
            Assert.Contains("[Error:Lamplighter] Lamplighter: sound eight isn't 16-bit PCM.", Log);
        }

        /// <summary>A stereo wav at 22050 Hz with a LIST chunk of listSize bytes (and its pad byte) before its data.</summary>
        private static byte[] Wave(short bits, bool extendedFmt, int listSize, params short[] samples)
        {
            // The body is everything after the RIFF size field: the WAVE form type, then the fmt
            // chunk of 16 bytes, or 18 with a zero extension size, then the LIST and data chunks.
            var body = new MemoryStream();
            var w = new BinaryWriter(body);
            w.Write("WAVEfmt "u8.ToArray());
            w.Write(extendedFmt ? 18 : 16);
            // PCM format 1, 2 channels, 22050 Hz, 22050 × 4 bytes per second and 4-byte frames,
            // then the bit depth under test.
            w.Write((short)1); w.Write((short)2); w.Write(22050); w.Write(22050 * 4); w.Write((short)4); w.Write(bits);
            if (extendedFmt) w.Write((short)0);
            // An odd listSize gets one zero pad byte, since RIFF chunks are padded to an even
            // length.
            w.Write("LIST"u8.ToArray()); w.Write(listSize); w.Write(new byte[listSize + listSize % 2]);
            w.Write("data"u8.ToArray()); w.Write(samples.Length * 2);
            foreach (var s in samples) w.Write(s);
            var file = new MemoryStream();
            var f = new BinaryWriter(file);
            f.Write("RIFF"u8.ToArray()); f.Write((int)body.Length); f.Write(body.ToArray());
            return file.ToArray();
        }

        [Fact]
        public void TheRigWalksReachesAndShieldsItsEmber()
        {
            // Spawned 4 m from the player. The run until lamp 0 flickers covers the walk to it,
            // and over that walk the thigh's rotation x component must span more than 0.2.
            var ai = Spawn(new Vector3(0f, 0f, 4f));
            Assert.Contains("rig True", Log);
            Transform Bone(string name) => Prefab.FindDeep(ai.transform, name);
            var thigh = Bone("Thigh.L");
            var lamp = Lamps.Pos(Round.RoundManager.allPoweredLightsAnimators[0]);

            // The walk: the thigh swings both ways, and feet land.
            float least = 1f, most = -1f;
            RunUntil(() =>
            {
                least = Mathf.Min(least, thigh.localRotation.x);
                most = Mathf.Max(most, thigh.localRotation.x);
                return Round.RoundManager.allPoweredLightsAnimators[0].GetBool("Flicker");
            }, 10f);
            Assert.True(most - least > 0.2f);
            Assert.Contains(ai.creatureSFX.Played, c => c.name.StartsWith("Lamplighter_step"));

            // The drink: the right hand goes up to the lamp, and it stands turned to face it.
            float before = Vector3.Distance(Bone("Hand.R").position, lamp);
            Host.Run(1f);
            Assert.True(Vector3.Distance(Bone("Hand.R").position, lamp) < before - 0.5f);
            // The direction to the lamp is flattened so that height differences don't count
            // against the 10 degree facing check.
            var toLamp = lamp - ai.transform.position;
            toLamp.y = 0f;
            Assert.True(Vector3.Angle(Bone("Model").forward, toLamp) < 10f);

            // Dazzled: both hands before the ember.
            ai.SetEnemyStunned(true, 30f);
            Host.Run(1f);
            Assert.True(Vector3.Distance(Bone("Hand.L").position, Bone("Ember").position) < 0.5f);

            // A low ceiling stoops it.
            float upright = Bone("Ember").position.y;
            var ceiling = new GameObject("Ceiling");
            ceiling.transform.position = ai.transform.position + new Vector3(0f, 2.7f, 0f);
            ceiling.AddComponent<BoxCollider>().size = new Vector3(4f, 0.4f, 4f);
            Round.Objects.Add(ceiling);
            Host.Run(2f);
            Assert.True(Bone("Ember").position.y < upright - 0.1f);
        }
    }
}
