/*
 * Tests the compressor's settled gain against knee, ratio, makeup and ceiling, then its handling
 * of non-finite samples, disabled settings, bad arguments and out-of-range settings.
 */
using System;
using System.Linq;
using VoiceCompression.Dsp;
using Xunit;

namespace VoiceCompression.Tests
{
    public sealed class DspTests
    {
        /// <summary>
        /// Gain in dB once the envelope has settled on a steady level given in dBFS.
        /// </summary>
        private static double SettledGainDb(double levelDb, CompressorSettings settings)
        {
            float level = (float)Math.Pow(10, levelDb / 20);
            // 9600 samples at 48 kHz is 200 ms, enough for the envelope to settle.
            float[] data = Enumerable.Repeat(level, 9600).ToArray();
            new VoiceCompressor().Process(data, 1, 48000, settings);
            // The last output divided by the input level is the applied gain.
            return 20 * Math.Log10(data[^1] / level);
        }

        [Fact]
        public void GainFollowsTheKneeRatioAndCeiling()
        {
            var settings = new CompressorSettings(thresholdDb: -18f, ratio: 4f, makeupGainDb: 3f, kneeDb: 6f, outputCeilingDb: 0f);

            // -30 dBFS is below the knee, which starts 3 dB under the -18 threshold, so only the
            // makeup applies.
            Assert.Equal(3, SettledGainDb(-30, settings), 2);
            // 12 dB over the threshold at 4:1 loses 9 dB, so the gain is -6 dB and the output is
            // -12 dBFS, under the ceiling.
            Assert.Equal(3 - 0.75 * 12, SettledGainDb(-6, settings), 2);
            // At the threshold, halfway into the 6 dB knee, the reduction is 0.75 times 3 squared
            // over 12, which is 0.5625 dB.
            Assert.Equal(3 - 0.75 * 9 / 12, SettledGainDb(-18, settings), 2);
            Assert.Equal(3, SettledGainDb(-6, new CompressorSettings(ratio: 1f, makeupGainDb: 3f, outputCeilingDb: 0f)), 2);
            // 24 dB of makeup would put -3 dBFS at 21 dBFS; the -6 dB ceiling caps it there, so
            // the gain is -3 dB.
            Assert.Equal(-6 - -3, SettledGainDb(-3, new CompressorSettings(ratio: 1f, makeupGainDb: 24f, outputCeilingDb: -6f)), 2);
        }

        [Fact]
        public void NonFiniteSamplesAreSilencedAndCountAsSilence()
        {
            var settings = new CompressorSettings();
            float[] poisoned = Enumerable.Repeat(0.5f, 200).Concat(new[] { float.NaN, float.PositiveInfinity }).Concat(Enumerable.Repeat(0.5f, 200)).ToArray();
            float[] silent = poisoned.Select(sample => float.IsFinite(sample) ? sample : 0f).ToArray();

            new VoiceCompressor().Process(poisoned, 1, 48000, settings);
            new VoiceCompressor().Process(silent, 1, 48000, settings);

            // Fresh compressors on both buffers give equal output, so NaN and infinity become zero
            // and drive the envelope exactly as zeros do.
            Assert.Equal(silent, poisoned);
            Assert.Equal(0f, poisoned[200]);
        }

        [Fact]
        public void DisabledSettingsPassThroughAndBadArgumentsThrow()
        {
            var compressor = new VoiceCompressor();
            float[] data = { 0.9f, -0.9f };
            compressor.Process(data, 2, 48000, new CompressorSettings(enabled: false));
            Assert.Equal(new[] { 0.9f, -0.9f }, data);

            Assert.Throws<ArgumentNullException>(() => compressor.Process(null, 1, 48000, CompressorSettings.Default));
            Assert.Throws<ArgumentNullException>(() => compressor.Process(data, 1, 48000, null));
            Assert.Throws<ArgumentOutOfRangeException>(() => compressor.Process(data, 0, 48000, CompressorSettings.Default));
            Assert.Throws<ArgumentOutOfRangeException>(() => compressor.Process(data, 1, 0, CompressorSettings.Default));
            // Three samples can't split into two-channel frames.
            Assert.Throws<ArgumentException>(() => compressor.Process(new float[3], 2, 48000, CompressorSettings.Default));
        }

        [Fact]
        public void SettingsAreClampedAndNonFiniteValuesFallBackToDefaults()
        {
            // Each argument lies outside its range or is non-finite; the non-finite attack,
            // release and ceiling come back as 5, 150 and -1.
            var settings = new CompressorSettings(thresholdDb: 5f, ratio: 0.5f, attackMs: float.NaN,
                releaseMs: float.PositiveInfinity, makeupGainDb: 30f, kneeDb: -1f, outputCeilingDb: float.NegativeInfinity);

            Assert.Equal(0f, settings.ThresholdDb);
            Assert.Equal(1f, settings.Ratio);
            Assert.Equal(5f, settings.AttackMs);
            Assert.Equal(150f, settings.ReleaseMs);
            Assert.Equal(24f, settings.MakeupGainDb);
            Assert.Equal(0f, settings.KneeDb);
            Assert.Equal(-1f, settings.OutputCeilingDb);
        }
    }
}
