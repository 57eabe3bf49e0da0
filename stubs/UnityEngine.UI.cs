// Stand-in for Unity's UI components (UnityEngine.UI). They hold their settings; nothing is drawn.
namespace UnityEngine.UI;

public class Image : MonoBehaviour
{
    public enum Type { Simple, Sliced, Tiled }

    public Color color = Color.white;
    public Sprite sprite;
    public Type type;
    public float pixelsPerUnitMultiplier = 1f;
    public bool preserveAspect;
    public bool raycastTarget = true;
    public RectTransform rectTransform => (RectTransform)transform;
}

public class Mask : MonoBehaviour
{
    public bool showMaskGraphic = true;
}
