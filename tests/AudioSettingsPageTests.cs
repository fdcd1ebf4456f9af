/*
 * Builds the Audio page with the plugin loaded and checks three things. The plugin's rows must
 * appear below the game's own rows. Its sliders and the page's reset button must drive the
 * compressor configuration, both ways. And when the game's sliders lack the expected arrow, the
 * plugin must leave nothing behind and log an error.
 */
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VoiceCompression.Example;
using Xunit;

namespace VoiceCompression.Tests
{
    public sealed class AudioSettingsPageTests : HostTest
    {
        /// <summary>
        /// Top-to-bottom order, matching what a player reads.
        /// </summary>
        private static Transform[] Rows(MenuPage page)
        {
            return page.GetComponentsInChildren<MenuScrollBox>(false)[0].scroller.Cast<Transform>()
                .OrderByDescending(row => row.localPosition.y).ToArray();
        }

        [Fact]
        public void ControlsStandBelowTheNativeRowsAndDriveTheConfiguration()
        {
            Host.LoadPlugin();
            MenuPage page = Host.OpenAudioPage();
            Host.RunFrames(Host.PageBuildFrames);
            CompressorConfiguration configuration = CompressorConfiguration.Instance;

            // Non-slider rows, such as the header and the guide, are compared by their first line
            // only.
            string[] labels = Rows(page).Select(row => row.GetComponent<MenuSlider>() is MenuSlider slider
                ? $"{slider.elementNameText.text}: {slider.segmentText.text}"
                : row.GetComponent<TextMeshProUGUI>().text.Split('\n')[0]).ToArray();
            Assert.Equal(new[]
            {
                "Microphone volume: 80%", "Master volume: 80%", "Music volume: 80%", "Sound effects volume: 80%",
                "Voice chat volume: 80%", "VOICE COMPRESSION", "Voice compression: ON", "Threshold: -18 dB",
                "Ratio: 4.0:1", "Attack: 5.0 ms", "Release: 150 ms", "Makeup gain: 3.0 dB", "Soft knee: 6 dB",
                "Output ceiling: -1.0 dB", "<b>VOICE COMPRESSION GUIDE</b>"
            }, labels.Take(15));
            // The guide's detail lines make 12 more rows after the first 15.
            Assert.Equal(12, labels.Length - 15);

            // One click down from the default of -18 gives -19, a 1 dB step.
            Host.ClickArrow(Host.FindRow(page, "Threshold"), increase: false);
            Assert.Equal(-19f, configuration.ThresholdDb.Value);
            // A change made in the configuration reaches the slider's text after one frame.
            configuration.Ratio.Value = 6f;
            Host.RunFrames(1);
            Assert.Equal("6.0:1", Host.FindRow(page, "Ratio").segmentText.text);

            // Resetting a Graphics-type settings page must leave the compressor settings alone.
            var graphics = new GameObject("Graphics page").AddComponent<MenuPageSettingsPage>();
            graphics.settingType = DataDirector.SettingType.Graphics;
            graphics.ResetSettings();
            Assert.Equal(6f, configuration.Ratio.Value);
            Host.ClickReset(page);
            Host.RunFrames(1);
            Assert.Equal(-18f, configuration.ThresholdDb.Value);
            Assert.Equal(4f, configuration.Ratio.Value);
            Assert.Equal("4.0:1", Host.FindRow(page, "Ratio").segmentText.text);
        }

        [Fact]
        public void APageWithoutACompatibleSliderKeepsNothingAndLogsTheError()
        {
            // The stub logger writes to the console, so Console.Out is captured to read the error;
            // the finally block restores it.
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                Host.LoadPlugin();
                MenuPage page = Host.OpenAudioPage();
                // Removes each slider's first Button, its left arrow, so no game slider has the
                // shape the plugin copies.
                foreach (MenuSlider slider in page.GetComponentsInChildren<MenuSlider>(true))
                    UnityEngine.Object.Destroy(slider.GetComponentsInChildren<Button>(true)[0].gameObject);
                Host.RunFrames(Host.PageBuildFrames);

                // Only the five game rows remain.
                Assert.Equal(5, Rows(page).Length);
                Assert.DoesNotContain(UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None),
                    transform => transform.name.StartsWith("VoiceCompression - "));
                Assert.Contains("[Error:VoiceCompression.AudioSettings] Could not add voice compression", log.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }
    }
}
