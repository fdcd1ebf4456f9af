/*
 * Adds a compressor filter to the AudioSource of each remote player's voice and keeps a registry
 * so that every filter can be torn down at once. Main-thread callbacks (Initialize,
 * enable/disable, clip changes, audio configuration changes) talk to the audio thread only through
 * interlocked counters and flags. OnAudioFilterRead then resets the compressor whenever it sees a
 * new resetVersion. It processes a buffer only while processingAllowed is 1, the sample rate is
 * positive and the buffer holds whole frames.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Photon.Pun;
using UnityEngine;
using VoiceCompression.Dsp;

namespace VoiceCompression.Audio;

internal static class IncomingVoiceCompression
{
    private static readonly HashSet<IncomingVoiceFilter> Filters = new HashSet<IncomingVoiceFilter>();

    internal static void AttachExisting()
    {
        PlayerVoiceChat[] voices = UnityEngine.Object.FindObjectsByType<PlayerVoiceChat>(
            FindObjectsInactive.Include,
            FindObjectsSortMode.None);
        for (int i = 0; i < voices.Length; i++)
        {
            // Inactive voices are found but skipped here.
            if (voices[i].isActiveAndEnabled)
            {
                Attach(voices[i]);
            }
        }
    }

    internal static void Attach(PlayerVoiceChat voice)
    {
        PhotonView photonView = voice.GetComponent<PhotonView>();
        AudioSource source = voice.GetComponent<AudioSource>();

        // The local player's own voice is never compressed.
        if (photonView == null || photonView.IsMine || source == null)
        {
            return;
        }

        // An existing filter is reused and the HashSet ignores duplicates, so repeated Attach
        // calls for one voice leave a single registered filter.
        IncomingVoiceFilter filter = source.GetComponent<IncomingVoiceFilter>();
        if (filter == null)
        {
            filter = source.gameObject.AddComponent<IncomingVoiceFilter>();
        }

        filter.Initialize(source, photonView);
        Filters.Add(filter);
    }

    internal static void Unregister(IncomingVoiceFilter filter)
    {
        Filters.Remove(filter);
    }

    internal static void RemoveAll()
    {
        foreach (IncomingVoiceFilter filter in Filters)
        {
            if (filter != null)
            {
                // Disabling first runs OnDisable now, which stops processing and unsubscribes,
                // because Destroy only takes effect later in the frame.
                filter.enabled = false;
                UnityEngine.Object.Destroy(filter);
            }
        }

        Filters.Clear();
    }
}

[DisallowMultipleComponent]
public sealed class IncomingVoiceFilter : MonoBehaviour
{
    private readonly VoiceCompressor compressor = new VoiceCompressor();
    private AudioSource source = null!;
    private PhotonView owner = null!;
    private AudioClip? previousClip;
    private int outputSampleRate;
    /// <summary>
    /// Bumped by main-thread events; the audio thread compares it with processedResetVersion, which
    /// only it writes.
    /// </summary>
    private int resetVersion;
    private int processedResetVersion;
    private int processingAllowed;

    internal void Initialize(AudioSource audioSource, PhotonView photonView)
    {
        source = audioSource;
        owner = photonView;
        previousClip = source.clip;
        UpdateOutputSampleRate();
        Interlocked.Increment(ref resetVersion);
        Volatile.Write(ref processingAllowed, 1);
    }

    private void OnEnable()
    {
        UpdateOutputSampleRate();
        AudioSettings.OnAudioConfigurationChanged += OnAudioConfigurationChanged;
        Interlocked.Increment(ref resetVersion);

        // OnEnable runs during AddComponent before Initialize, so source is still null there and
        // processing stays off until Initialize sets the flag.
        if (source != null && owner != null && !owner.IsMine)
        {
            Volatile.Write(ref processingAllowed, 1);
        }
    }

    private void OnDisable()
    {
        Volatile.Write(ref processingAllowed, 0);
        AudioSettings.OnAudioConfigurationChanged -= OnAudioConfigurationChanged;
        Interlocked.Increment(ref resetVersion);
    }

    private void OnDestroy()
    {
        IncomingVoiceCompression.Unregister(this);
    }

    private void Update()
    {
        // Stops processing and disables itself if the source or owner is gone or the view has
        // become local.
        if (source == null || owner == null || owner.IsMine)
        {
            Volatile.Write(ref processingAllowed, 0);
            enabled = false;
            return;
        }

        AudioClip? currentClip = source.clip;
        if (currentClip != previousClip)
        {
            previousClip = currentClip;
            Interlocked.Increment(ref resetVersion);
        }
    }

    private void OnAudioConfigurationChanged(bool deviceWasChanged)
    {
        UpdateOutputSampleRate();
        Interlocked.Increment(ref resetVersion);
    }

    private void UpdateOutputSampleRate()
    {
        Volatile.Write(ref outputSampleRate, AudioSettings.outputSampleRate);
    }

    private void OnAudioFilterRead(float[] data, int channels)
    {
        int observed = Volatile.Read(ref resetVersion);
        // The reset is checked before the allowed flag, so the envelope is cleared even while
        // processing is off.
        if (observed != processedResetVersion)
        {
            compressor.Reset();
            processedResetVersion = observed;
        }

        if (Volatile.Read(ref processingAllowed) == 0)
        {
            return;
        }

        int sampleRate = Volatile.Read(ref outputSampleRate);
        // These checks mirror the exceptions thrown by VoiceCompressor.Process, so bad input
        // passes through unchanged instead of throwing on the audio thread.
        if (sampleRate <= 0 || data == null || channels <= 0 || data.Length % channels != 0)
        {
            return;
        }

        compressor.Process(data, channels, sampleRate, CompressorConfiguration.Current);
    }
}
