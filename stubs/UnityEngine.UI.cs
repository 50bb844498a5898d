// Stand-in for Unity's UI module (UnityEngine.UI): the components keep what the code sets; nothing is drawn.
using UnityEngine;

namespace UnityEngine.UI
{
    public class CanvasScaler : Component
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize
        }

        public ScaleMode uiScaleMode;
    }

    public class GraphicRaycaster : Component
    {
    }

    public class Image : Component
    {
        public Color color = new Color(1f, 1f, 1f, 1f);
    }
}
