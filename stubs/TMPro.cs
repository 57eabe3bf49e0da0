// Stand-in for TextMesh Pro's UI text (TMPro), the type of a name tag's text. Nothing is drawn.
using UnityEngine;

namespace TMPro;

public class TextMeshProUGUI : MonoBehaviour
{
    public RectTransform rectTransform => (RectTransform)transform;
}
