// Stand-in for Unity's UI, TextMeshPro texts and UnityEvents.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;

        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
    }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode
        {
            ScaleWithScreenSize = 1,
        }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new(800f, 600f);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>
    /// Unlike Unity's UnityEvent, this one has no RemoveListener or RemoveAllListeners, so
    /// listeners stay for its lifetime.
    /// </summary>
    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new();

        public void AddListener(UnityAction<T0> call) => listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (var listener in listeners.ToArray()) listener(arg0);
        }
    }
}

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.ScriptableObject
    {
    }

    public enum TextAlignmentOptions
    {
        Center = 514,
    }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment;
        public bool enableWordWrapping = true;
        public bool richText = true;
    }

    public class TextMeshPro : TMP_Text
    {
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
