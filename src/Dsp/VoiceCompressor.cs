using System;

namespace VoiceCompression.Dsp;

/// <summary>
/// Applies a deterministic stereo-linked compression curve to interleaved floating-point audio.
/// Create one instance per audio path so its internal envelope state remains isolated.
/// </summary>
public sealed class VoiceCompressor
{
    private double _envelope;
    private double _attackCoefficient;
    private double _releaseCoefficient;
    private double _ceiling;
    private double _slope;
    private double _makeupGain;
    private double _kneeStart;
    private int _sampleRate;
    private int _channels;
    private CompressorSettings? _settings;

    /// <summary>
    /// Processes a complete interleaved buffer in place.
    /// </summary>
    /// <param name="data">Interleaved samples in Unity's normalized [-1, 1] range.</param>
    /// <param name="channels">Number of channels in each frame; a change clears the envelope.</param>
    /// <param name="sampleRate">Sample rate in hertz; a change clears the envelope.</param>
    /// <param name="settings">Compression settings; disabled settings reset state and leave audio unchanged.</param>
    public void Process(float[] data, int channels, int sampleRate, CompressorSettings settings)
    {
        if (data == null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        if (settings == null)
        {
            throw new ArgumentNullException(nameof(settings));
        }

        if (channels <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(channels));
        }

        if (sampleRate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        }

        if (data.Length % channels != 0)
        {
            throw new ArgumentException("The buffer must contain complete interleaved frames.", nameof(data));
        }

        if (!settings.Enabled)
        {
            Reset();
            return;
        }

        // Only channel count or sample rate changes clear the envelope; swapping settings objects
        // keeps it, so level tracking carries across a settings change.
        if (_channels != channels || _sampleRate != sampleRate)
        {
            _envelope = 0d;
            _channels = channels;
        }

        // Coefficients are cached per settings instance, so edits to a settings object in place
        // are not picked up until a new instance is passed or the rate changes.
        if (_sampleRate != sampleRate || !ReferenceEquals(_settings, settings))
        {
            _sampleRate = sampleRate;
            _settings = settings;
            // One-pole smoothing factor: at 48000 Hz with 10 ms attack this is exp(-1/480), about
            // 0.9979, so the envelope covers about 63% of a step in 10 ms.
            _attackCoefficient = Math.Exp(-1d / (sampleRate * settings.AttackMs * 0.001));
            _releaseCoefficient = Math.Exp(-1d / (sampleRate * settings.ReleaseMs * 0.001));
            _ceiling = Math.Pow(10d, settings.OutputCeilingDb / 20d);
            // Ratio 4 gives -0.75, so each dB over threshold loses 0.75 dB; ratio 1 gives 0, which
            // skips gain reduction entirely.
            _slope = 1d / settings.Ratio - 1d;
            _makeupGain = Math.Pow(10d, settings.MakeupGainDb / 20d);
            // Linear level where the knee begins: threshold -20 dB with 6 dB knee starts at -23
            // dB, about 0.0708; below it the log is never taken.
            _kneeStart = Math.Pow(10d, (settings.ThresholdDb - settings.KneeDb * 0.5) / 20d);
        }

        for (int frame = 0; frame < data.Length; frame += channels)
        {
            double peak = 0d;

            for (int channel = 0; channel < channels; channel++)
            {
                int sampleIndex = frame + channel;
                float sample = data[sampleIndex];

                // Non-finite samples are silenced and kept out of the peak, so one bad value
                // cannot poison the envelope for later frames.
                if (float.IsNaN(sample) || float.IsInfinity(sample))
                {
                    data[sampleIndex] = 0f;
                }
                else
                {
                    peak = Math.Max(peak, Math.Abs(sample));
                }
            }

            // Peak detection is linked across channels, so every channel in a frame gets the same
            // gain and the stereo image holds.
            double coefficient = peak > _envelope ? _attackCoefficient : _releaseCoefficient;
            _envelope = peak + coefficient * (_envelope - peak);

            // Flushes tiny envelope values to zero so silence does not leave long denormal tails.
            if (_envelope < 1e-12)
            {
                _envelope = 0d;
            }

            double gainReductionDb = 0d;

            if (_envelope > _kneeStart && _slope != 0d)
            {
                double detectionDb = 20d * Math.Log10(_envelope) - settings.ThresholdDb;
                double halfKnee = settings.KneeDb * 0.5;

                // Quadratic knee: at the top edge, where kneeInput equals KneeDb, this gives
                // slope*KneeDb/2, matching the straight line at detectionDb = halfKnee.
                if (settings.KneeDb > 0f && detectionDb > -halfKnee && detectionDb < halfKnee)
                {
                    double kneeInput = detectionDb + halfKnee;
                    gainReductionDb = _slope * kneeInput * kneeInput / (2d * settings.KneeDb);
                }
                else if (detectionDb >= halfKnee)
                {
                    gainReductionDb = _slope * detectionDb;
                }
            }

            double frameGain = gainReductionDb == 0d
                ? _makeupGain
                : Math.Pow(10d, gainReductionDb / 20d) * _makeupGain;

            if (peak > 0d)
            {
                // Hard ceiling on the frame peak after makeup: ceiling 0.9 and peak 0.6 limit gain
                // to 1.5 whatever makeup asks for.
                frameGain = Math.Min(frameGain, _ceiling / peak);
            }

            for (int channel = 0; channel < channels; channel++)
            {
                int sampleIndex = frame + channel;
                data[sampleIndex] = (float)(data[sampleIndex] * frameGain);
            }
        }
    }

    /// <summary>
    /// Clears compressor memory so an audio path can safely restart with a new clip or output device format.
    /// </summary>
    public void Reset()
    {
        _envelope = 0d;
        _sampleRate = 0;
        _channels = 0;
        _settings = null;
    }
}
