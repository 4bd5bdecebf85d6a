// Stands in for uGUI's graphics and layout components (state holders): Graphic, Text, Image, Mask, LayoutElement, GridLayoutGroup.
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        [field: SerializeField] public virtual Color color { get; set; } = Color.white;
    }

    public class Text : Graphic
    {
        [SerializeField] string m_Text = "";

        public Text() { color = new Color(0.196f, 0.196f, 0.196f, 1f); }

        public string text { get { return m_Text; } set { m_Text = value ?? ""; } }
        [field: SerializeField] public Font font { get; set; }
        [field: SerializeField] public TextAnchor alignment { get; set; }
        [field: SerializeField] public int fontSize { get; set; } = 14;
    }

    public class Image : Graphic
    {
        [field: SerializeField] public Sprite sprite { get; set; }
    }

    /// <summary>
    /// In this stub a Mask is empty and does nothing; in Unity it clips its children's rendering to
    /// the graphic on its object.
    /// </summary>
    public class Mask : MonoBehaviour { }

    public class LayoutElement : MonoBehaviour
    {
        [field: SerializeField] public float flexibleWidth { get; set; } = -1;
    }

    public class GridLayoutGroup : MonoBehaviour
    {
        [field: SerializeField] public Vector2 cellSize { get; set; } = new Vector2(100, 100);
    }
}
