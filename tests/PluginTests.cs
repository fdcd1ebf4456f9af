using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using VoiceCompression.Audio;
using VoiceCompression.Dsp;
using VoiceCompression.Example;
using Xunit;

namespace VoiceCompression.Tests
{
    public sealed class PluginTests : HostTest
    {
        private static float[] Tone(float amplitude, int count)
        {
            // A 440 Hz sine at 48 kHz with the given peak.
            return Enumerable.Range(0, count).Select(i => amplitude * (float)Math.Sin(i * 2 * Math.PI * 440 / 48000)).ToArray();
        }

        [Fact]
        public void RemoteVoiceIsCompressedUntilThePluginUnloads()
        {
            GameObject loader = Host.LoadPlugin();
            AudioSource remote = Host.SpawnVoice(false);
            AudioSource local = Host.SpawnVoice(true);
            Host.RunFrames(1);
            float[] loud = Tone(0.95f, 9600);

            float[] compressed = Host.Play(remote, loud, 1);
            // After the first 100 ms, a 0.95 peak must be pulled down to between 0.1 and 0.6.
            Assert.InRange(compressed.Skip(4800).Max(), 0.1f, 0.6f);
            // Every sample, settling included, stays at or under -1 dBFS, about 0.891.
            Assert.True(compressed.Max() <= (float)Math.Pow(10, -1 / 20d) + 1e-6f);
            Assert.Equal(loud, Host.Play(local, loud, 1));

            Host.UnloadPlugin(loader);
            Assert.Empty(UnityEngine.Object.FindObjectsByType<IncomingVoiceFilter>(FindObjectsInactive.Include, FindObjectsSortMode.None));
            AudioSource late = Host.SpawnVoice(false);
            Host.RunFrames(1);
            // Voices spawned after unloading get no filter, even after a frame runs.
            Assert.Null(late.GetComponent<IncomingVoiceFilter>());
        }

        [Fact]
        public void AttachExistingFiltersOnlyRemoteVoicesPresentAtLoad()
        {
            AudioSource remote = Host.SpawnVoice(false);
            AudioSource local = Host.SpawnVoice(true);

            Host.LoadPlugin();

            Assert.NotNull(remote.GetComponent<IncomingVoiceFilter>());
            Assert.Null(local.GetComponent<IncomingVoiceFilter>());
        }

        [Fact]
        public void FilterResetsTheEnvelopeForANewOutputOrClipAndPassesBadBuffersThrough()
        {
            Host.LoadPlugin();
            AudioSource remote = Host.SpawnVoice(false);
            Host.RunFrames(1);
            float[] loud = Tone(0.95f, 4800);
            float[] moderate = Tone(0.2f, 480);
            float[] fresh = (float[])moderate.Clone();
            // The reference is the moderate tone through a new compressor at the engine's output
            // rate, as from a reset envelope.
            new VoiceCompressor().Process(fresh, 1, AudioSettings.outputSampleRate, CompressorConfiguration.Current);

            Host.Play(remote, loud, 1);
            // Reduction held from the loud tone still shapes the moderate one.
            Assert.NotEqual(fresh, Host.Play(remote, moderate, 1));
            Host.Play(remote, loud, 1);
            // Resetting the output with its own configuration still counts as a new output and
            // clears the envelope.
            AudioSettings.Reset(AudioSettings.GetConfiguration());
            Assert.Equal(fresh, Host.Play(remote, moderate, 1));
            Host.Play(remote, loud, 1);
            // A new clip, seen after a frame, also restarts the envelope.
            remote.clip = AudioClip.Create("next", 480, 1, 48000, true);
            Host.RunFrames(1);
            Assert.Equal(fresh, Host.Play(remote, moderate, 1));

            float[] ragged = { 0.9f, 0.9f, 0.9f };
            // Three samples over two channels pass through unchanged instead of throwing.
            remote.ProcessFilters(ragged, 2);
            Assert.Equal(new[] { 0.9f, 0.9f, 0.9f }, ragged);
        }

        [Fact]
        public void ConfigurationReadsTheFileAndRepublishesOnChange()
        {
            string path = Path.GetFullPath("voice.cfg");
            File.WriteAllText(path, "[Incoming Voice]\nThresholdDb = -30\nRatio = 50\n");

            var configuration = new CompressorConfiguration(new ConfigFile(path));

            Assert.Equal(-30f, CompressorConfiguration.Current.ThresholdDb);
            // Ratio 50 is read back clamped to 20.
            Assert.Equal(20f, CompressorConfiguration.Current.Ratio);
            // Changing an entry republishes Current without reloading the file.
            configuration.ReleaseMs.Value = 300f;
            Assert.Equal(300f, CompressorConfiguration.Current.ReleaseMs);
            // Bypass publishes settings with compression disabled.
            CompressorConfiguration.Bypass();
            Assert.False(CompressorConfiguration.Current.Enabled);
        }
    }
}
