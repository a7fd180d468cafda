// Stands in for the game's GUIFramework namespace (plain stand-in, not the real thing): src only imports it; GuiInputField is the
// game's text field type of Terminal.m_input (src reads and writes its `text` by reflection), which also keeps the namespace present.
namespace GUIFramework
{
    public class GuiInputField : UnityEngine.MonoBehaviour
    {
        private string m_text = "";

        public string text
        {
            get { return m_text; }
            set { m_text = value ?? ""; }
        }
    }
}
