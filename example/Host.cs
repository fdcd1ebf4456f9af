using System.Linq;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VoiceCompression.Example
{
    /// <summary>
    /// The loader's and the game's part on the stand-in engine, written once for the example and
    /// the tests.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Enough for the page's Start and the plugin's three-frame build, with one to spare.
        /// </summary>
        public const int PageBuildFrames = 6;

        /// <summary>
        /// Adds the plugin as the loader does, so its Awake runs at once.
        /// </summary>
        public static GameObject LoadPlugin()
        {
            var loader = new GameObject("BepInEx_Manager");
            loader.AddComponent<Plugin>();
            return loader;
        }

        /// <summary>
        /// Destroys the loader's object as the game does at quit, and runs the frame that carries
        /// out the destroys.
        /// </summary>
        public static void UnloadPlugin(GameObject loader)
        {
            Object.Destroy(loader);
            PlayerLoop.RunFrame();
        }

        /// <summary>
        /// A player's voice as the game spawns it; its Start runs on the next frame.
        /// </summary>
        public static AudioSource SpawnVoice(bool isMine)
        {
            var voice = new GameObject(isMine ? "Local voice" : "Remote voice");
            voice.AddComponent<PlayerVoiceChat>();
            voice.AddComponent<PhotonView>().IsMine = isMine;
            return voice.AddComponent<AudioSource>();
        }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++) PlayerLoop.RunFrame();
        }

        /// <summary>
        /// Plays interleaved samples through the voice's filters in blocks, as the audio thread
        /// does, and returns the result.
        /// </summary>
        public static float[] Play(AudioSource voice, float[] samples, int channels)
        {
            float[] output = (float[])samples.Clone();
            int block = 1024 * channels;
            for (int start = 0; start < output.Length; start += block)
            {
                float[] buffer = output.Skip(start).Take(block).ToArray();
                voice.ProcessFilters(buffer, channels);
                buffer.CopyTo(output, start);
            }
            return output;
        }

        /// <summary>
        /// The game's Settings > Audio page: a reset button and a scroll box whose scroller holds a
        /// microphone row and plain volume sliders.
        /// </summary>
        public static MenuPage OpenAudioPage()
        {
            var pageObject = new GameObject("Menu Page Settings Audio", typeof(RectTransform));
            MenuPage page = pageObject.AddComponent<MenuPage>();
            page.menuPageIndex = MenuPageIndex.AudioSettings;
            MenuPageSettingsPage settingsPage = pageObject.AddComponent<MenuPageSettingsPage>();
            settingsPage.settingType = DataDirector.SettingType.Audio;
            AddChild(pageObject.transform, "Reset Button").AddComponent<Button>().onClick.AddListener(settingsPage.ResetSettings);
            GameObject box = AddChild(pageObject.transform, "Scroll Box");
            MenuScrollBox scrollBox = box.AddComponent<MenuScrollBox>();
            scrollBox.scroller = (RectTransform)AddChild(box.transform, "Scroller").transform;
            string[] rows = { "Microphone volume", "Master volume", "Music volume", "Sound effects volume", "Voice chat volume" };
            for (int i = 0; i < rows.Length; i++)
            {
                GameObject row = AddSlider(scrollBox.scroller, rows[i], -20f - 42f * i);
                row.AddComponent(i == 0 ? typeof(MenuSliderPlayerMicGain) : typeof(MenuSetting));
            }
            return page;
        }

        /// <summary>
        /// The row of the page's scroller whose label reads the given text, or null.
        /// </summary>
        public static MenuSlider FindRow(MenuPage page, string label)
        {
            return page.GetComponentsInChildren<MenuSlider>(false)
                .FirstOrDefault(slider => slider.elementNameText.text == label);
        }

        /// <summary>
        /// Clicks a row's right arrow to increase it or its left arrow to decrease it.
        /// </summary>
        public static void ClickArrow(MenuSlider row, bool increase)
        {
            Button[] arrows = row.GetComponentsInChildren<Button>(false).OrderBy(arrow => arrow.transform.localPosition.x).ToArray();
            arrows[increase ? arrows.Length - 1 : 0].onClick.Invoke();
        }

        public static void ClickReset(MenuPage page)
        {
            page.GetComponentsInChildren<Button>(false).First(button => button.name == "Reset Button").onClick.Invoke();
        }

        /// <summary>
        /// A volume slider with every visual part the game's has, at 80%.
        /// </summary>
        private static GameObject AddSlider(Transform scroller, string label, float y)
        {
            GameObject row = AddChild(scroller, label);
            ((RectTransform)row.transform).sizeDelta = new Vector2(300f, 30f);
            row.transform.localPosition = new Vector3(0f, y, 0f);
            MenuSlider slider = row.AddComponent<MenuSlider>();
            slider.elementName = label;
            slider.elementNameText = AddText(row.transform, "Element Name", label);
            slider.elementNameText.gameObject.AddComponent<LocalizationChangedEvent>();
            slider.segmentText = AddText(row.transform, "Segment Text", string.Empty);
            slider.segmentMaskText = AddText(row.transform, "Segment Mask Text", string.Empty);
            slider.barSize = (RectTransform)AddChild(row.transform, "Bar Size").transform;
            slider.settingsBar = (RectTransform)AddChild(row.transform, "Settings Bar").transform;
            slider.extraBar = (RectTransform)AddChild(row.transform, "Extra Bar").transform;
            Traverse.Create(slider).Field("settingsValue").SetValue(0.8f);
            Button left = AddChild(row.transform, "Arrow Left").AddComponent<Button>();
            left.transform.localPosition = new Vector3(-150f, 0f, 0f);
            left.onClick.AddListener(slider.OnDecrease);
            Button right = AddChild(row.transform, "Arrow Right").AddComponent<Button>();
            right.transform.localPosition = new Vector3(150f, 0f, 0f);
            right.onClick.AddListener(slider.OnIncrease);
            return row;
        }

        private static TextMeshProUGUI AddText(Transform parent, string name, string text)
        {
            TextMeshProUGUI label = AddChild(parent, name).AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = 24f;
            return label;
        }

        private static GameObject AddChild(Transform parent, string name)
        {
            var child = new GameObject(name, typeof(RectTransform));
            child.transform.SetParent(parent, false);
            return child;
        }
    }
}
