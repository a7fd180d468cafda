// Stands in for the engine's TextMesh and LODGroup: a plain stand-in, not the real thing (keeps its settings, draws nothing).
namespace UnityEngine
{
    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
    }

    public class LODGroup : Component
    {
    }
}
