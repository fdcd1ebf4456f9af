/*
 * Binds the eight compressor options to the config file, each float with an allowed range, and
 * turns their values into one immutable CompressorSettings snapshot held in a static field. Any
 * entry's SettingChanged event rebuilds and republishes the whole snapshot, and Bypass swaps in a
 * disabled one. Readers on any thread take Current, whose volatile read pairs with the volatile
 * writes, so they get either the old or the new snapshot and never a mix of fields. Until the
 * constructor runs, Current is a disabled snapshot.
 */
using System;
using System.Threading;
using BepInEx.Configuration;
using VoiceCompression.Dsp;

namespace VoiceCompression
{
    public sealed class CompressorConfiguration
    {
        public static CompressorConfiguration Instance { get; private set; }
        public static CompressorSettings Current => Volatile.Read(ref _current);

        private static CompressorSettings _current = new(enabled: false);

        public ConfigEntry<bool> Enabled { get; }
        public ConfigEntry<float> ThresholdDb { get; }
        public ConfigEntry<float> Ratio { get; }
        public ConfigEntry<float> AttackMs { get; }
        public ConfigEntry<float> ReleaseMs { get; }
        public ConfigEntry<float> MakeupGainDb { get; }
        public ConfigEntry<float> KneeDb { get; }
        public ConfigEntry<float> OutputCeilingDb { get; }

        public CompressorConfiguration(ConfigFile config)
        {
            // Enabled defaults to true here, so with default entry values the first Publish
            // switches compression on, replacing the disabled initial snapshot.
            Enabled = config.Bind("Incoming Voice", "Enabled", true,
                "Compress other players' incoming voices. Your microphone, music, and sound effects are unaffected.");
            ThresholdDb = Bind(config, "ThresholdDb", -18f, -60f, 0f,
                "Level where compression starts, in dBFS. Lower values compress more speech.");
            Ratio = Bind(config, "Ratio", 4f, 1f, 20f,
                "Compression ratio above the threshold. 4 means a 4 dB rise becomes 1 dB; 1 disables gain reduction.");
            AttackMs = Bind(config, "AttackMs", 5f, 0.1f, 100f,
                "How quickly the compressor responds to loud speech, in milliseconds.");
            ReleaseMs = Bind(config, "ReleaseMs", 150f, 10f, 1000f,
                "How quickly gain recovers after loud speech, in milliseconds.");
            MakeupGainDb = Bind(config, "MakeupGainDb", 3f, 0f, 24f,
                "Gain applied after compression, in dB. Also raises quiet speech and background noise.");
            KneeDb = Bind(config, "KneeDb", 6f, 0f, 24f,
                "Width of the soft transition around the threshold, in dB. 0 selects a hard knee.");
            OutputCeilingDb = Bind(config, "OutputCeilingDb", -1f, -12f, 0f,
                "Peak ceiling in dBFS at each voice filter output, before game volume and mixer processing. This is not a master-output limiter.");

            Enabled.SettingChanged += OnSettingChanged;
            ThresholdDb.SettingChanged += OnSettingChanged;
            Ratio.SettingChanged += OnSettingChanged;
            AttackMs.SettingChanged += OnSettingChanged;
            ReleaseMs.SettingChanged += OnSettingChanged;
            MakeupGainDb.SettingChanged += OnSettingChanged;
            KneeDb.SettingChanged += OnSettingChanged;
            OutputCeilingDb.SettingChanged += OnSettingChanged;
            Instance = this;
            Publish();
        }

        /// <summary>
        /// The range is stored as the entry's acceptable values, and the settings page reads it
        /// back for its slider limits.
        /// </summary>
        private static ConfigEntry<float> Bind(ConfigFile config, string key, float value,
            float min, float max, string description)
        {
            return config.Bind("Incoming Voice", key, value, new ConfigDescription(
                description, new AcceptableValueRange<float>(min, max)));
        }

        private void OnSettingChanged(object sender, EventArgs args) => Publish();

        private void Publish()
        {
            // Each publish builds a new object rather than changing the current one, and
            // CompressorSettings clamps the values again.
            Volatile.Write(ref _current, new CompressorSettings(
                Enabled.Value, ThresholdDb.Value, Ratio.Value, AttackMs.Value,
                ReleaseMs.Value, MakeupGainDb.Value, KneeDb.Value, OutputCeilingDb.Value));
        }

        /// <summary>
        /// Called on plugin teardown; a later change to any entry republishes from the entries and
        /// replaces this bypass.
        /// </summary>
        internal static void Bypass()
        {
            Volatile.Write(ref _current, new CompressorSettings(enabled: false));
        }
    }
}
