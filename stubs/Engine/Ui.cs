/*
 * Stand-in for the engine's UI system (UGUI: Canvas, RectTransform, Image) and TextMeshPro's UI
 * text. The components hold their layout, text, colour, sprite and fill as plain state; nothing is
 * rendered. Writing a value to a destroyed component throws, as the engine does.
 * EngineLoop.VisibleTexts lists the texts that would show.
 */
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        Color c = Color.white;
        public Color color { get => c; set => c = Live(value); }
        public bool raycastTarget { get; set; } = true;

        /// <summary>The value, while the component exists; on a destroyed one the engine throws.</summary>
        protected T Live<T>(T value) => destroyed
            ? throw new System.NullReferenceException($"The object of type '{GetType().Name}' has been destroyed but you are still trying to access it.")
            : value;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        Sprite s;
        float fill = 1f;
        public Sprite sprite { get => s; set => s = Live(value); }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; }
        public float fillAmount { get => fill; set => fill = Live(value); }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        string t = "";
        public string text { get => t; set => t = Live(value); }
        public float fontSize { get; set; }
    }
}
