// Stand-in of the Unity engine (not Unity's code): uGUI (UnityEngine.UI) canvases and text. Inert: nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }

    public partial class RectTransform : Transform
    {
        /// <summary>
        /// Plain fields that only store values here; in Unity, offsetMin and offsetMax are computed
        /// from the anchors, position and size, and setting them moves the rectangle.
        /// </summary>
        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax;
    }

    public sealed partial class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        public float planeDistance = 100f;
    }
}

namespace UnityEngine.EventSystems
{
    public abstract partial class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public partial class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800, 600);
        public float matchWidthOrHeight;
    }

    public abstract partial class Graphic : UIBehaviour
    {
        RectTransform rect;
        public Color color = Color.white;
        // The stand-in keeps the plain Transform on the object; the layout rectangle is held here.
        public RectTransform rectTransform => transform as RectTransform ?? (rect ??= new RectTransform());
    }

    public abstract partial class MaskableGraphic : Graphic { }

    public partial class Text : MaskableGraphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
    }

    public abstract partial class BaseMeshEffect : UIBehaviour { }

    public partial class Shadow : BaseMeshEffect
    {
        public Color effectColor = new Color(0, 0, 0, 0.5f);
        public Vector2 effectDistance = new Vector2(1, -1);
    }

    public partial class Outline : Shadow { }
}
