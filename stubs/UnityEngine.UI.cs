// Stand-in for the UI image (UnityEngine.UI.Image) that the game's cursor is drawn with.
namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite;
        public Color color = Color.white;
        public Canvas canvas;
        public RectTransform rectTransform = new RectTransform();
    }
}
