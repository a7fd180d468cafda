// Stands in for the engine's UI effects, masks and canvas helpers (UnityEngine.UI Shadow, Outline, RectMask2D, CanvasScaler, GraphicRaycaster): a plain stand-in, not the real thing; they keep their values and draw nothing.
namespace UnityEngine.UI
{
    public class Shadow : MonoBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow
    {
    }

    // Graphics under an enabled RectMask2D are hit by raycasts only inside its rect.
    public class RectMask2D : MonoBehaviour
    {
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize = 0,
            ScaleWithScreenSize = 1
        }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
    }

    public class GraphicRaycaster : MonoBehaviour
    {
    }
}
