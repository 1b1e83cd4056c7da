/*
 * Declares login state and error codes, a progress bar whose text and value pass straight through
 * to a Text and an Image fill, settings applied from PlayerPrefs, and an empty in-app purchase
 * class.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public enum ELoginState
    {
        TO_RC,
    }

    public enum EError
    {
        DEFAULT,
        GC_DISCONNECT,
        PG_DISCONNECT,
    }
}

namespace UI.Elements
{
    public class ProgressBar : MonoBehaviour
    {
        public Text m_label;
        public Image m_fill;

        public string Text
        {
            get { return m_label.text; }
            set { m_label.text = value; }
        }

        public float Value
        {
            get { return m_fill.fillAmount; }
            set { m_fill.fillAmount = value; }
        }
    }
}

namespace Core
{
    // The player's settings, kept in PlayerPrefs.
    public static class GameSettings
    {
        public static void ApplySound()
        {
            // With no saved value the volume is 1, which is full; any stored int is used directly
            // as the volume.
            AudioListener.volume = PlayerPrefs.GetInt("sound", 1);
        }

        public static void ApplyRenderQuality()
        {
            QualitySettings.SetQualityLevel(PlayerPrefs.GetInt("quality", 2));
        }
    }
}

namespace Utils
{
    // In-app purchases.
    public class IAP
    {
    }
}
