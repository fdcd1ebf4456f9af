/*
 * Adds the compressor's controls to the game's Audio settings page and keeps them in step with the
 * config entries. A postfix on MenuPage.Start attaches NativeAudioSettings once to the Audio page.
 * A prefix on ResetSettings returns each entry to its default when audio settings are reset.
 * NativeAudioSettings works in three phases on successive frames: Prepare builds hidden clones of
 * a native slider below the existing rows, Activate moves them into the scroll content, and Finish
 * wires their events. After that, Update redraws any control whose entry changed elsewhere, and a
 * failing phase removes everything built so far.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace VoiceCompression.UI
{
    [HarmonyPatch(typeof(MenuPage), nameof(MenuPage.Start))]
    internal static class AudioPagePatch
    {
        /// <summary>
        /// The GetComponent check keeps a page that starts again from getting a second set of
        /// controls.
        /// </summary>
        private static void Postfix(MenuPage __instance)
        {
            if (__instance.menuPageIndex == MenuPageIndex.AudioSettings &&
                !__instance.GetComponent<NativeAudioSettings>())
                __instance.gameObject.AddComponent<NativeAudioSettings>();
        }
    }

    [HarmonyPatch(typeof(MenuPageSettingsPage), nameof(MenuPageSettingsPage.ResetSettings))]
    internal static class AudioDefaultsPatch
    {
        /// <summary>
        /// Runs only for the Audio settings type and only once the configuration exists. Each
        /// assignment goes through the entry's Value setter, so CompressorConfiguration's handlers
        /// republish the settings.
        /// </summary>
        private static void Prefix(MenuPageSettingsPage __instance)
        {
            CompressorConfiguration configuration = CompressorConfiguration.Instance;
            if (__instance.settingType != DataDirector.SettingType.Audio || configuration == null)
                return;
            Reset(configuration.Enabled);
            Reset(configuration.ThresholdDb);
            Reset(configuration.Ratio);
            Reset(configuration.AttackMs);
            Reset(configuration.ReleaseMs);
            Reset(configuration.MakeupGainDb);
            Reset(configuration.KneeDb);
            Reset(configuration.OutputCeilingDb);
        }

        /// <summary>
        /// DefaultValue is typed as object, hence the cast back to T; for ThresholdDb this sets
        /// -18.
        /// </summary>
        private static void Reset<T>(ConfigEntry<T> entry) => entry.Value = (T)entry.DefaultValue;
    }

    internal sealed class NativeAudioSettings : MonoBehaviour
    {
        /// <summary>
        /// Every created object carries this prefix, and Prepare uses it to leave such objects out
        /// of the lowest-row search.
        /// </summary>
        private const string ControlPrefix = "VoiceCompression - ";
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("VoiceCompression.AudioSettings");
        /// <summary>
        /// These are private game members looked up by name, and Prepare refuses to run if any
        /// lookup came back null.
        /// </summary>
        private static readonly FieldInfo CurrentValue = AccessTools.Field(typeof(MenuSlider), "currentValue");
        private static readonly FieldInfo SettingsValue = AccessTools.Field(typeof(MenuSlider), "settingsValue");
        private static readonly MethodInfo RecalculateScrollHeight =
            AccessTools.Method(typeof(MenuScrollBox), "RecalculateScrollHeight");

        private readonly List<SliderBinding> bindings = new();
        private readonly List<GameObject> createdObjects = new();
        /// <summary>
        /// Remembers each object's local position so Activate can restore it after reparenting.
        /// </summary>
        private readonly Dictionary<GameObject, Vector3> intendedPositions = new();
        private GameObject staging;
        private MenuPage page;
        private MenuScrollBox scrollBox;
        /// <summary>
        /// Set only at the end of Finish; until then slider listeners ignore changes and Update
        /// does nothing.
        /// </summary>
        private bool ready;

        /// <summary>
        /// A phase that returns false has already cleaned up through Fail, and the sequence stops
        /// there.
        /// </summary>
        private IEnumerator Start()
        {
            yield return null;
            if (!Prepare()) yield break;
            yield return null;
            if (!Activate()) yield break;
            yield return null;
            Finish();
        }

        private bool Prepare()
        {
            try
            {
                page = GetComponent<MenuPage>();
                // Takes the first scroll box with content whose nearest MenuPage is this page, not
                // a nested one.
                scrollBox = GetComponentsInChildren<MenuScrollBox>(true).FirstOrDefault(box =>
                    box.scroller && box.GetComponentInParent<MenuPage>() == page);
                if (!scrollBox || !scrollBox.scroller || CompressorConfiguration.Instance == null)
                    throw new InvalidOperationException("The native Audio scroll box or compressor configuration is unavailable.");
                if (CurrentValue == null || SettingsValue == null || RecalculateScrollHeight == null)
                    throw new MissingMemberException("The game's native slider/scroll API has changed.");

                // The template is the first ordinary setting slider, excluding microphone and
                // percent-input sliders, that has every visual part the clones use later.
                MenuSlider template = scrollBox.scroller.GetComponentsInChildren<MenuSlider>(true).FirstOrDefault(slider =>
                    slider.GetComponent<MenuSetting>() && !slider.GetComponent<MenuSliderPlayerMicGain>() &&
                    !slider.GetComponent<MenuSliderMicrophone>() && !slider.GetComponent<MenuInputPercentSetting>() &&
                    slider.elementNameText && slider.segmentText && slider.segmentMaskText && slider.barSize &&
                    slider.settingsBar && slider.extraBar);
                if (!template) throw new InvalidOperationException("No compatible native Audio volume slider was found.");

                // Clones are built under this inactive holder, so none is live on the page until
                // Activate.
                staging = new GameObject(ControlPrefix + "Staging", typeof(RectTransform));
                staging.SetActive(false);
                staging.transform.SetParent(transform, false);

                // Finds the lowest bottom edge among native rows as localPosition.y minus the
                // height below the pivot. For example, a row at y -300 with height 40 and pivot
                // 0.5 has its bottom at -320. Starting from 0 keeps the block below 0 even if all
                // rows sit above it.
                float lowestNativeY = 0f;
                foreach (Transform child in scrollBox.scroller)
                {
                    if (child is not RectTransform rect || child.name.StartsWith(ControlPrefix, StringComparison.Ordinal))
                        continue;
                    lowestNativeY = Mathf.Min(lowestNativeY,
                        rect.localPosition.y - rect.rect.height * rect.pivot.y);
                }

                float x = template.transform.localPosition.x;
                // The row pitch is the template height plus 12, but at least 42: a 25-high
                // template gives 42, a 36-high one gives 48.
                float spacing = Mathf.Max(((RectTransform)template.transform).rect.height + 12f, 42f);
                // The heading's bottom edge goes 40 below the lowest native edge, and the first
                // control goes 44 below that.
                float y = lowestNativeY - 40f;
                AddHeading(template, x, y);
                y -= 44f;

                CompressorConfiguration config = CompressorConfiguration.Instance;
                AddToggle(template, "Voice compression", config.Enabled, x, y);
                y -= spacing;
                AddSlider(template, "Threshold", config.ThresholdDb, -60f, 0f, 1f, "0' dB'", x, y);
                y -= spacing;
                AddSlider(template, "Ratio", config.Ratio, 1f, 20f, 0.1f, "0.0':1'", x, y);
                y -= spacing;
                AddSlider(template, "Attack", config.AttackMs, .1f, 100f, .1f, "0.0' ms'", x, y);
                y -= spacing;
                AddSlider(template, "Release", config.ReleaseMs, 10f, 1000f, 10f, "0' ms'", x, y);
                y -= spacing;
                AddSlider(template, "Makeup gain", config.MakeupGainDb, 0f, 24f, .5f, "0.0' dB'", x, y);
                y -= spacing;
                AddSlider(template, "Soft knee", config.KneeDb, 0f, 24f, 1f, "0' dB'", x, y);
                y -= spacing;
                AddSlider(template, "Output ceiling", config.OutputCeilingDb, -12f, 0f, .5f, "0.0' dB'", x, y);
                // Every clone has the template's size, so the template's rect stands in for the
                // last slider. y drops from its pivot to its bottom edge plus 8, which becomes the
                // top of the guide.
                RectTransform lastSlider = (RectTransform)template.transform;
                y -= lastSlider.rect.height * lastSlider.pivot.y + 8f;
                AddGuide(template, x, y);
                return true;
            }
            catch (Exception exception)
            {
                Fail(exception);
                return false;
            }
        }

        private void AddHeading(MenuSlider template, float x, float y)
        {
            GameObject obj = Instantiate(template.elementNameText.gameObject, staging.transform, false);
            obj.name = ControlPrefix + "Heading";
            createdObjects.Add(obj);
            obj.SetActive(false);
            StripLocalization(obj);
            TextMeshProUGUI label = obj.GetComponent<TextMeshProUGUI>();
            label.text = "VOICE COMPRESSION\n<size=70%>INCOMING VOICES ONLY</size>";
            label.enableAutoSizing = false;
            label.fontSize = Mathf.Min(label.fontSize, 22f);
            label.alignment = TextAlignmentOptions.BottomLeft;
            label.isRightToLeftText = false;
            label.raycastTarget = false;

            RectTransform rect = label.rectTransform;
            // Zero anchors and pivot make localPosition the heading's bottom-left corner, matching
            // the y from Prepare.
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            rect.sizeDelta = new Vector2(Mathf.Max(((RectTransform)template.transform).rect.width, 280f), 42f);
            rect.localPosition = new Vector3(x, y, 0f);
            rect.localScale = Vector3.one;
            intendedPositions[obj] = rect.localPosition;
        }

        private void AddGuide(MenuSlider template, float x, float y)
        {
            // Each '|' ends one text block. The ADJUST BY EAR line has no separator, so it shares
            // a block with the first tip, giving 13 blocks.
            const string body =
                "<b>VOICE COMPRESSION GUIDE</b>\nTurn Voice compression ON and start with the defaults. Changes save automatically.|" +
                "<b>Threshold: -18 dB</b>\nCompression starts above this level. More negative means more compression.|" +
                "<b>Ratio: 4:1</b>\nHow strongly loud voices are reduced. Higher means stronger compression.|" +
                "<b>Attack: 5 ms</b>\nHow quickly it reacts to loud speech. Lower catches sudden peaks faster.|" +
                "<b>Release: 150 ms</b>\nHow quickly volume recovers after loud speech.|" +
                "<b>Makeup gain: +3 dB</b>\nRaises the compressed voice, helping quiet speech become audible. Also raises background noise.|" +
                "<b>Soft knee: 6 dB</b>\nMakes compression engage gradually for smoother sound.|" +
                "<b>Output ceiling: -1 dB</b>\nCaps each processed voice's peaks before the game's volume and mixer effects.|" +
                "<b>ADJUST BY EAR</b>\n" +
                "<b>Loud teammates overpower everyone</b>\nLower Threshold to -24 dB, then try Ratio 6:1.|" +
                "<b>Quiet voices need more volume</b>\nIncrease Makeup gain gradually to +4 to +6 dB.|" +
                "<b>Volume swells between words</b>\nIncrease Release to 250 ms.|" +
                "<b>Voices sound too flattened</b>\nReduce Ratio to 2:1 or 3:1.|" +
                "Incoming microphone voices only. Your microphone, music, and sound effects stay unchanged.";
            string[] blocks = body.Split('|');
            // Each block is placed with its top at y, then y drops by its measured height plus 4.
            for (int i = 0; i < blocks.Length; i++)
                y -= AddGuideBlock(template, x, y, i, blocks[i]) + 4f;
        }

        private float AddGuideBlock(MenuSlider template, float x, float y, int index, string content)
        {
            GameObject obj = Instantiate(template.elementNameText.gameObject, staging.transform, false);
            obj.name = ControlPrefix + "Setup tips " + index;
            obj.SetActive(false);
            createdObjects.Add(obj);
            StripLocalization(obj);
            TextMeshProUGUI label = obj.GetComponent<TextMeshProUGUI>();
            label.text = content;
            label.richText = true;
            label.fontStyle = FontStyles.Normal;
            label.enableAutoSizing = false;
            label.fontSize = Mathf.Min(template.elementNameText.fontSize, 12f);
            label.lineSpacing = 0f;
            label.paragraphSpacing = 0f;
            label.alignment = TextAlignmentOptions.TopLeft;
            label.textWrappingMode = TextWrappingModes.Normal;
            label.overflowMode = TextOverflowModes.Overflow;
            label.isRightToLeftText = false;
            label.raycastTarget = false;
            label.margin = Vector4.zero;

            RectTransform rect = label.rectTransform;
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            // A top-left pivot makes y the block's top edge.
            rect.pivot = new Vector2(0f, 1f);
            float width = Mathf.Max(((RectTransform)template.transform).rect.width - 8f, 1f);
            // Height comes from laying out the text at the final width with unlimited height,
            // rounded up and padded by 2; overflow is allowed, so a short estimate does not clip
            // the text.
            float height = Mathf.Ceil(label.GetPreferredValues(label.text, width, float.PositiveInfinity).y) + 2f;
            rect.sizeDelta = new Vector2(width, height);
            rect.localPosition = new Vector3(x, y, 0f);
            rect.localScale = Vector3.one;
            intendedPositions[obj] = rect.localPosition;
            MenuSelectableElement selectable = obj.AddComponent<MenuSelectableElement>();
            selectable.transition = Selectable.Transition.None;
            selectable.targetGraphic = null;
            obj.AddComponent<MenuElementHover>();
            return height;
        }

        private void AddToggle(MenuSlider template, string label, ConfigEntry<bool> entry, float x, float y)
        {
            // A toggle is a two-option control: index 0 is OFF, index 1 is ON, and any nonzero
            // index writes true.
            AddControl(template, label, new[] { "OFF", "ON" }, () => entry.Value ? 1 : 0,
                index => entry.Value = index != 0, x, y);
        }

        private void AddSlider(MenuSlider template, string label, ConfigEntry<float> entry,
            float defaultMin, float defaultMax, float step, string format, float x, float y)
        {
            // Limits come from the entry's acceptable range when it has one; the passed limits
            // apply only without it.
            AcceptableValueRange<float> range = entry.Description.AcceptableValues as AcceptableValueRange<float>;
            float min = range != null ? range.MinValue : defaultMin;
            float max = range != null ? range.MaxValue : defaultMax;
            // The step becomes a whole number of segments and is then recomputed, so the last
            // option lands exactly on max. For example, Release 10 to 1000 in steps of 10 gives 99
            // segments and 100 options, and Attack 0.1 to 100 gives 999 segments.
            int segments = Mathf.Max(1, Mathf.RoundToInt((max - min) / step));
            float actualStep = (max - min) / segments;
            string[] options = new string[segments + 1];
            for (int i = 0; i <= segments; i++)
                options[i] = (min + actualStep * i).ToString(format, CultureInfo.InvariantCulture);
            // Reading rounds to the nearest option and clamps, so a value between steps still
            // selects a valid index; Threshold -18 gives (-18 + 60) / 1 = index 42. Writing stores
            // that option's exact value.
            AddControl(template, label, options, () => Mathf.Clamp(
                Mathf.RoundToInt((entry.Value - min) / actualStep), 0, segments),
                index => entry.Value = min + actualStep * index, x, y);
        }

        private void AddControl(MenuSlider template, string label, string[] options,
            Func<int> read, Action<int> write, float x, float y)
        {
            // The clone starts inactive, under the inactive staging object, so its components do
            // not start before it is reconfigured.
            GameObject obj = Instantiate(template.gameObject, staging.transform, false);
            obj.name = ControlPrefix + label;
            obj.SetActive(false);
            createdObjects.Add(obj);
            StripLocalization(obj);

            // Removes the template's setting behaviours from the clone. Destroy only completes at
            // the end of the frame, so each behaviour is also disabled at once.
            foreach (MonoBehaviour behaviour in obj.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour is MenuSetting or MenuInputPercentSetting or MenuSliderPlayerMicGain)
                {
                    behaviour.enabled = false;
                    Destroy(behaviour);
                }
            }

            MenuSlider slider = obj.GetComponent<MenuSlider>();
            slider.elementName = label;
            slider.elementNameText.text = label;
            slider.elementNameText.isRightToLeftText = false;
            slider.elementNameText.enableAutoSizing = true;
            slider.elementNameText.fontSizeMin = 12f;
            slider.hasCustomOptions = true;
            slider.hasCustomValues = false;
            slider.hasBar = true;
            slider.wrapAround = false;
            // Options run from index 0 to options.Length - 1, moving one option per step with no
            // wrap-around.
            slider.pointerSegmentJump = slider.buttonSegmentJump = 1;
            slider.startValue = 0;
            slider.endValue = options.Length - 1;
            slider.stringAtStartOfValue = slider.stringAtEndOfValue = string.Empty;
            slider.customOptions = new List<MenuSlider.CustomOption>(options.Length);
            foreach (string option in options)
            {
                slider.customOptions.Add(new MenuSlider.CustomOption
                {
                    customOptionText = option,
                    localizedCustomOptionText = null,
                    rightToLeft = false,
                    maxTextLength = 0,
                    onOption = new UnityEvent()
                });
            }
            // A fresh event drops listeners copied from the template; Finish adds the real
            // listener.
            slider.onChange = new UnityEvent();
            // The private settingsValue field is seeded with the index divided by 100, so index 14
            // becomes 0.14.
            SettingsValue.SetValue(slider, read() / 100f);

            // The arrows are told apart by horizontal position. Fresh click events replace the
            // copied ones, then the left arrow calls OnDecrease and the right one calls
            // OnIncrease.
            Button[] arrows = obj.GetComponentsInChildren<Button>(true)
                .OrderBy(button => button.transform.localPosition.x)
                .ToArray();
            // Any other count aborts the whole build through Prepare's catch.
            if (arrows.Length != 2)
                throw new InvalidOperationException("The native Audio slider arrow layout has changed.");
            arrows[0].onClick = new Button.ButtonClickedEvent();
            arrows[0].onClick.AddListener(slider.OnDecrease);
            arrows[1].onClick = new Button.ButtonClickedEvent();
            arrows[1].onClick.AddListener(slider.OnIncrease);

            RectTransform rect = (RectTransform)obj.transform;
            rect.localPosition = new Vector3(x, y, template.transform.localPosition.z);
            rect.localScale = template.transform.localScale;
            intendedPositions[obj] = rect.localPosition;
            // Segments is used later to turn an index into a bar fraction.
            bindings.Add(new SliderBinding(slider, options.Length - 1, read, write));
        }

        private static void StripLocalization(GameObject root)
        {
            // Each component is disabled and its events emptied before Destroy, because it stays
            // attached until the end of the frame.
            foreach (LocalizationChangedEvent changed in root.GetComponentsInChildren<LocalizationChangedEvent>(true))
            {
                changed.enabled = false;
                changed.onLocalizationChanged = new UnityEvent<string>();
                changed.onTextDirectionalityChanged = new UnityEvent<bool>();
                Destroy(changed);
            }
        }

        private bool Activate()
        {
            try
            {
                foreach (GameObject obj in createdObjects)
                {
                    // Reparenting keeps local values, but each stored position is still reassigned
                    // before activation. Staging is empty afterwards and is destroyed.
                    obj.transform.SetParent(scrollBox.scroller, false);
                    obj.transform.localPosition = intendedPositions[obj];
                    obj.SetActive(true);
                }
                Destroy(staging);
                return true;
            }
            catch (Exception exception)
            {
                Fail(exception);
                return false;
            }
        }

        private void Finish()
        {
            try
            {
                foreach (SliderBinding binding in bindings)
                {
                    // Each bar is drawn from the current value before its listener is attached.
                    binding.Refresh();
                    // The listener reads the slider's private currentValue index, writes it
                    // through the binding and records it, so Update does not redraw the same
                    // change.
                    binding.Slider.onChange.AddListener(() =>
                    {
                        if (!ready) return;
                        int index = (int)CurrentValue.GetValue(binding.Slider);
                        binding.Write(index);
                        binding.PreviousIndex = index;
                    });
                }
                // The scroll height is recalculated and navigation is rewired once all controls
                // are in place.
                RecalculateScrollHeight.Invoke(scrollBox, new object[] { true });
                page.WireVerticalNavigation(2f);
                // Set last, so neither listeners nor Update act on a half-wired page.
                ready = true;
                Log.LogDebug("Added voice compression controls to the native Audio settings page.");
            }
            catch (Exception exception)
            {
                Fail(exception);
            }
        }

        /// <summary>
        /// Polls every binding each frame. When the entry's index differs from the one last shown,
        /// as after AudioDefaultsPatch resets it, the bar is redrawn. The Slider check skips
        /// destroyed controls.
        /// </summary>
        private void Update()
        {
            if (!ready) return;
            foreach (SliderBinding binding in bindings)
            {
                if (binding.Slider && binding.Read() != binding.PreviousIndex)
                    binding.Refresh();
            }
        }

        /// <summary>
        /// Clears ready so listeners stop acting, then destroys every created object that still
        /// exists and staging if it remains. It disables the component so Update stops.
        /// </summary>
        private void Fail(Exception exception)
        {
            ready = false;
            foreach (GameObject obj in createdObjects)
            {
                if (obj)
                {
                    obj.SetActive(false);
                    Destroy(obj);
                }
            }
            if (staging) Destroy(staging);
            enabled = false;
            Log.LogError($"Could not add voice compression to the native Audio settings page: {exception}");
        }

        private sealed class SliderBinding
        {
            public readonly MenuSlider Slider;
            public readonly int Segments;
            public readonly Func<int> Read;
            public readonly Action<int> Write;
            /// <summary>
            /// Starts at -1, which no read returns, so it never matches before the first Refresh.
            /// </summary>
            public int PreviousIndex = -1;

            public SliderBinding(MenuSlider slider, int segments, Func<int> read, Action<int> write)
            {
                Slider = slider;
                Segments = segments;
                Read = read;
                Write = write;
            }

            /// <summary>
            /// The bar is drawn as index over Segments: Threshold index 42 of 60 gives 0.7, and a
            /// toggle shows 0 or 1.
            /// </summary>
            public void Refresh()
            {
                PreviousIndex = Read();
                Slider.SetBar(PreviousIndex / (float)Segments);
                Slider.SetBarScaleInstant();
            }
        }
    }
}
