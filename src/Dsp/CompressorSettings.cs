/*
 * Holds one immutable set of compressor parameters. The constructor clamps each value to the same
 * range the config entries allow, and replaces NaN or infinity with that parameter's default.
 */
using System;

namespace VoiceCompression.Dsp
{
    public sealed class CompressorSettings
    {
        /// <summary>
        /// An enabled snapshot with every parameter at its default.
        /// </summary>
        public static readonly CompressorSettings Default = new CompressorSettings();

        public CompressorSettings(bool enabled = true,
            float thresholdDb = -18f, float ratio = 4f, float attackMs = 5f,
            float releaseMs = 150f, float makeupGainDb = 3f, float kneeDb = 6f,
            float outputCeilingDb = -1f)
        {
            // Enabled is taken as given, since a bool needs no clamping.
            Enabled = enabled;
            ThresholdDb = Sanitize(thresholdDb, -60f, 0f, -18f);
            Ratio = Sanitize(ratio, 1f, 20f, 4f);
            AttackMs = Sanitize(attackMs, .1f, 100f, 5f);
            ReleaseMs = Sanitize(releaseMs, 10f, 1000f, 150f);
            MakeupGainDb = Sanitize(makeupGainDb, 0f, 24f, 3f);
            KneeDb = Sanitize(kneeDb, 0f, 24f, 6f);
            OutputCeilingDb = Sanitize(outputCeilingDb, -12f, 0f, -1f);
        }

        public bool Enabled { get; }
        public float ThresholdDb { get; }
        public float Ratio { get; }
        public float AttackMs { get; }
        public float ReleaseMs { get; }
        public float MakeupGainDb { get; }
        public float KneeDb { get; }
        public float OutputCeilingDb { get; }

        /// <summary>
        /// Examples: ratio 30 becomes 20, threshold -100 becomes -60, and a NaN attack becomes 5.
        /// </summary>
        private static float Sanitize(float value, float min, float max, float fallback)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return fallback;
            return Math.Max(min, Math.Min(max, value));
        }
    }
}
