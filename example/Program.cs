/*
 * Runs the plugin end to end on a WAV file. It reads 16-bit PCM samples and sets the engine's
 * output rate to the file's rate. It then loads the plugin, spawns a remote and a local voice,
 * builds the Audio page and runs enough frames for everything to start. Each command-line action
 * is followed by one frame, and then the page is printed. The same input goes through both voices,
 * but only the remote result is written to disk, while both are measured. After unloading, it
 * counts the filter components that still exist.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

namespace VoiceCompression.Example
{
    /// <summary>
    /// Hosts the plugin on the stand-in engine: loads it as the loader does, opens the Audio page
    /// and acts out the clicks given, then plays a WAV file through a remote and a local voice.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // IN and OUT are required; the actions after them are optional, and a missing path
            // returns exit code 1.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: dotnet run --project example -- IN.wav OUT.wav [ROW+|ROW-|reset]...");
                return 1;
            }

            (float[] input, int channels, int sampleRate) = ReadWav(args[0]);
            // The configuration is changed and reset before the plugin or any voice exists, so the
            // engine is already at the file's rate when they start.
            AudioConfiguration configuration = AudioSettings.GetConfiguration();
            configuration.sampleRate = sampleRate;
            AudioSettings.Reset(configuration);

            GameObject loader = Host.LoadPlugin();
            AudioSource remote = Host.SpawnVoice(false);
            AudioSource local = Host.SpawnVoice(true);
            MenuPage page = Host.OpenAudioPage();
            // Covers the Start calls of both voices and the page, and the plugin's build of its
            // rows.
            Host.RunFrames(Host.PageBuildFrames);

            foreach (string action in args.Skip(2))
            {
                // The row name is the action without its last character, so "Threshold-" looks up
                // "Threshold". An action of one character gets no row.
                MenuSlider row = action.Length > 1 ? Host.FindRow(page, action.Substring(0, action.Length - 1)) : null;
                // "reset" is checked first, because its lookup of "rese" finds no row.
                if (action == "reset")
                    Host.ClickReset(page);
                else if (row && (action.EndsWith("+") || action.EndsWith("-")))
                    Host.ClickArrow(row, action.EndsWith("+"));
                else
                    Console.WriteLine($"Unknown row, skipped: {action}");
                // One frame after each action lets Update run, for example the slider's bar
                // snapping to its new value, before the next click.
                PlayerLoop.RunFrame();
            }
            PrintPage(page);

            // Play works on a clone, so the local voice gets the same untouched input.
            float[] remoteOutput = Host.Play(remote, input, channels);
            float[] localOutput = Host.Play(local, input, channels);
            WriteWav(args[1], remoteOutput, channels, sampleRate);
            Console.WriteLine($"Input:         {Levels(input)}");
            Console.WriteLine($"Remote output: {Levels(remoteOutput)}");
            Console.WriteLine($"Local output:  {Levels(localOutput)}");

            Host.UnloadPlugin(loader);
            // Inactive objects are counted too, so a disabled filter still shows up in the number.
            int left = UnityEngine.Object.FindObjectsByType<Audio.IncomingVoiceFilter>(
                FindObjectsInactive.Include, FindObjectsSortMode.None).Length;
            Console.WriteLine($"IncomingVoiceFilter components after unload: {left}");
            return 0;
        }

        /// <summary>
        /// Prints the scroller's rows from top to bottom as a player reads them, tags left out.
        /// </summary>
        private static void PrintPage(MenuPage page)
        {
            Console.WriteLine("Settings > Audio");
            // Only the first scroll box on the page is printed.
            Transform scroller = page.GetComponentsInChildren<MenuScrollBox>(false)[0].scroller;
            // Rows lower on the page have more negative y, so descending order reads top to
            // bottom: -20 comes before -62.
            foreach (Transform row in scroller.Cast<Transform>().OrderByDescending(row => row.localPosition.y))
            {
                MenuSlider slider = row.GetComponent<MenuSlider>();
                // A row without a slider must have a TextMeshProUGUI; otherwise GetComponent
                // returns null and the next access throws.
                string text = slider
                    ? $"{slider.elementNameText.text}: {slider.segmentText.text}"
                    : row.GetComponent<TextMeshProUGUI>().text;
                // Removes rich-text tags such as <b> and indents each continuation line under its
                // row.
                Console.WriteLine("  " + Regex.Replace(text, "<[^>]*>", string.Empty).Replace("\n", "\n  "));
            }
        }

        private static string Levels(float[] samples)
        {
            // Expressed in dBFS as 20·log10: a peak of 0.5 gives -6.02 dBFS, and silence gives
            // negative infinity. An empty array throws here.
            double peak = samples.Max(sample => Math.Abs(sample));
            double rms = Math.Sqrt(samples.Average(sample => (double)sample * sample));
            return $"peak {20d * Math.Log10(peak):0.00} dBFS, RMS {20d * Math.Log10(rms):0.00} dBFS";
        }

        /// <summary>
        /// Reads 16-bit PCM samples, interleaved, as floats in [-1, 1).
        /// </summary>
        private static (float[] samples, int channels, int sampleRate) ReadWav(string path)
        {
            using var reader = new BinaryReader(File.OpenRead(path));
            // The 4-byte RIFF size is read only to step past it.
            if (new string(reader.ReadChars(4)) != "RIFF" || reader.ReadInt32() < 0 || new string(reader.ReadChars(4)) != "WAVE")
                throw new InvalidDataException($"{path} is not a WAV file.");
            int channels = 0;
            int sampleRate = 0;
            // Walks the chunks until the data chunk. If the stream ends first, ReadInt32 throws
            // EndOfStreamException.
            while (true)
            {
                string chunk = new string(reader.ReadChars(4));
                int size = reader.ReadInt32();
                if (chunk == "fmt ")
                {
                    short format = reader.ReadInt16();
                    channels = reader.ReadInt16();
                    sampleRate = reader.ReadInt32();
                    // Skips the byte rate (4 bytes) and block align (2 bytes) to reach bits per
                    // sample.
                    reader.ReadBytes(6);
                    if (format != 1 || reader.ReadInt16() != 16)
                        throw new InvalidDataException($"{path} is not 16-bit PCM.");
                    // 16 bytes of the fmt body have been read; an extended fmt chunk of size 18
                    // skips 2 more.
                    reader.ReadBytes(size - 16);
                }
                else if (chunk == "data")
                {
                    byte[] data = reader.ReadBytes(size);
                    // Two little-endian bytes per sample; an odd trailing byte is dropped. If data
                    // comes before fmt, channels and sampleRate stay 0.
                    float[] samples = new float[data.Length / 2];
                    // -32768 maps to -1 and 32767 to about 0.99997, which gives the half-open
                    // range.
                    for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(data, i * 2) / 32768f;
                    return (samples, channels, sampleRate);
                }
                else
                {
                    // Chunks are padded to an even length, so a size of 7 skips 8 bytes.
                    reader.ReadBytes(size + (size & 1));
                }
            }
        }

        private static void WriteWav(string path, float[] samples, int channels, int sampleRate)
        {
            using var writer = new BinaryWriter(File.Create(path));
            writer.Write("RIFF"u8);
            // 36 is the rest of the header after this field: "WAVE" (4), the fmt chunk (8 + 16)
            // and the data chunk header (8).
            writer.Write(36 + samples.Length * 2);
            writer.Write("WAVEfmt "u8);
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)channels);
            writer.Write(sampleRate);
            // The byte rate: for example, 48000 Hz stereo gives 192000.
            writer.Write(sampleRate * channels * 2);
            writer.Write((short)(channels * 2));
            writer.Write((short)16);
            writer.Write("data"u8);
            writer.Write(samples.Length * 2);
            foreach (float sample in samples)
                writer.Write((short)Math.Round(Math.Clamp(sample, -1f, 1f) * 32767f));
        }
    }
}
