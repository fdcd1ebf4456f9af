// Stand-in for the game's own classes that the plugin patches or reads, not the game itself: the
// voice chat component, and the settings menu's page, scroll box and slider with the slider's
// arrows, shown value and bar. Menu navigation, localization and the game's own settings are not
// there.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class PlayerVoiceChat : MonoBehaviour
{
    /// <summary>
    /// The game sets up the voice's playback here; the stand-in has nothing to set up.
    /// </summary>
    private void Start()
    {
    }
}

public enum MenuPageIndex
{
    Settings,
    AudioSettings,
    GraphicsSettings
}

public class MenuPage : MonoBehaviour
{
    public MenuPageIndex menuPageIndex;

    public void Start()
    {
    }

    /// <summary>
    /// Links the page's selectables for controller navigation; the stand-in has no navigation.
    /// </summary>
    public void WireVerticalNavigation(float spacing)
    {
    }
}

public class DataDirector
{
    public enum SettingType
    {
        Audio,
        Graphics
    }
}

public class MenuPageSettingsPage : MonoBehaviour
{
    public DataDirector.SettingType settingType;

    /// <summary>
    /// The game restores its own settings of this page here; the stand-in keeps none. Not inlined,
    /// so a caller always reaches the patched method.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetSettings()
    {
    }
}

public class MenuScrollBox : MonoBehaviour
{
    public RectTransform scroller;
    public float scrollHeight;

    /// <summary>
    /// The scroll height reaches the bottom edge of the lowest active row.
    /// </summary>
    private void RecalculateScrollHeight(bool resetScroll)
    {
        float lowest = 0f;
        foreach (Transform child in scroller)
        {
            if (child is RectTransform rect && child.gameObject.activeSelf)
                lowest = Math.Min(lowest, rect.localPosition.y - rect.rect.height * rect.pivot.y);
        }
        scrollHeight = -lowest;
    }
}

public class MenuSlider : MonoBehaviour
{
    public class CustomOption
    {
        public string customOptionText;
        public string localizedCustomOptionText;
        public bool rightToLeft;
        public int maxTextLength;
        public UnityEvent onOption;
    }

    public string elementName;
    public TextMeshProUGUI elementNameText;
    public TextMeshProUGUI segmentText;
    public TextMeshProUGUI segmentMaskText;
    public RectTransform barSize;
    public RectTransform settingsBar;
    public RectTransform extraBar;
    public bool hasBar = true;
    public bool hasCustomOptions;
    public bool hasCustomValues;
    public bool wrapAround;
    public int pointerSegmentJump = 1;
    public int buttonSegmentJump = 1;
    public int startValue;
    public int endValue = 100;
    public string stringAtStartOfValue = string.Empty;
    public string stringAtEndOfValue = "%";
    public List<CustomOption> customOptions = new();
    public UnityEvent onChange = new();
    private int currentValue;
    private float settingsValue;

    private float Fraction => (currentValue - startValue) / (float)Math.Max(1, endValue - startValue);

    /// <summary>
    /// The saved setting is a fraction scaled by 100 to the slider's value.
    /// </summary>
    private void Start()
    {
        currentValue = Math.Max(startValue, Math.Min(endValue, Mathf.RoundToInt(settingsValue * 100f)));
        ShowValue();
        SetBarScaleInstant();
    }

    /// <summary>
    /// The bar follows the value a frame later; SetBarScaleInstant snaps it.
    /// </summary>
    private void Update()
    {
        SetBarScaleInstant();
    }

    public void OnIncrease() => Move(buttonSegmentJump);

    public void OnDecrease() => Move(-buttonSegmentJump);

    /// <summary>
    /// Moves to a fraction of the range without raising onChange.
    /// </summary>
    public void SetBar(float value)
    {
        currentValue = startValue + Mathf.RoundToInt(value * (endValue - startValue));
        ShowValue();
    }

    public void SetBarScaleInstant()
    {
        if (hasBar) settingsBar.localScale = new Vector3(Fraction, 1f, 1f);
    }

    private void Move(int jump)
    {
        int value = currentValue + jump;
        if (value > endValue) value = wrapAround ? startValue : endValue;
        else if (value < startValue) value = wrapAround ? endValue : startValue;
        currentValue = value;
        ShowValue();
        onChange.Invoke();
    }

    private void ShowValue()
    {
        segmentText.text = segmentMaskText.text = hasCustomOptions
            ? customOptions[currentValue - startValue].customOptionText
            : stringAtStartOfValue + currentValue + stringAtEndOfValue;
    }
}

/// <summary>
/// Binds a slider to one of the game's settings; the stand-in binds nothing.
/// </summary>
public class MenuSetting : MonoBehaviour
{
}

public class MenuInputPercentSetting : MonoBehaviour
{
}

public class MenuSliderPlayerMicGain : MonoBehaviour
{
}

public class MenuSliderMicrophone : MonoBehaviour
{
}

public class MenuElementHover : MonoBehaviour
{
}

public class MenuSelectableElement : Selectable
{
}

public class LocalizationChangedEvent : MonoBehaviour
{
    public UnityEvent<string> onLocalizationChanged = new();
    public UnityEvent<bool> onTextDirectionalityChanged = new();
}
