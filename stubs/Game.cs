// Stand-in for the game's own classes that the plugin reads, as plain fields of the types it reads
// them as. GUIManager's Awake builds the base status bar as the game's HUD holds it, and Scene
// builds the name tags, so that the example and the tests share both. Blank sprites stand in for
// the art.
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerNames : MonoBehaviour
{
    public PlayerName[] playerNameText;

    // Shows or hides one name, as the game does each frame. Never inlined, so a patch always runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateName(int index, bool visible) => playerNameText[index].gameObject.SetActive(visible);
}

public class PlayerName : MonoBehaviour
{
    public TextMeshProUGUI text;
    public CharacterInteractable characterInteractable;
}

public class CharacterInteractable
{
    public Character character;
}

public class Character
{
    public CharacterRefs refs = new();
    public CharacterData data = new();
}

public class CharacterRefs
{
    public CharacterAfflictions afflictions = new();
}

public class CharacterData
{
    // 0 to 100.
    public float petrifyAmount;
}

public class CharacterAfflictions
{
    public enum STATUSTYPE { Injury, Hunger, Cold, Poison, Petrify }

    // One amount per status, 0 to 1, in STATUSTYPE's order.
    public float[] currentStatuses = new float[Enum.GetValues<STATUSTYPE>().Length];

    public float statusSum => currentStatuses.Sum();
    public float GetCurrentStatus(STATUSTYPE type) => currentStatuses[(int)type];
}

public class StaminaBar : MonoBehaviour
{
    public BarAffliction[] afflictions;
    public RectTransform fullBar;
    public float minAfflictionWidth;
    public Image backing;
    public RectTransform staminaBar;
    public Color defaultBackingColor;
}

public class BarAffliction : MonoBehaviour
{
    public RectTransform rtf;
    public Image icon;
    public CharacterAfflictions.STATUSTYPE afflictionType;
    public bool isPetrify;
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public StaminaBar bar;

    // The base bar: 550 wide with a minimum segment of 25, a sliced backing 20 high, and one part
    // per status in STATUSTYPE's order, each with a tiled fill in its own colour and an icon.
    void Awake()
    {
        instance = this;
        bar = Scene.Rect(transform, "Bar", 550f, 20f).gameObject.AddComponent<StaminaBar>();
        bar.fullBar = Scene.Rect(bar.transform, "FullBar", 550f, 20f);
        bar.minAfflictionWidth = 25f;
        bar.backing = Scene.Image(bar.transform, "Backing", new Color(0.2f, 0.2f, 0.2f, 0.8f), Image.Type.Sliced);
        bar.backing.rectTransform.sizeDelta = new Vector2(550f, 20f);
        bar.staminaBar = Scene.Rect(bar.transform, "Stamina", 550f, 20f);
        Scene.Image(bar.staminaBar, "Fill", new Color(0.9f, 0.8f, 0.2f, 0.9f), Image.Type.Sliced);
        Scene.Image(Scene.Rect(Scene.Rect(bar.transform, "OutlineMask"), "Outline"), "OutlineImage",
            new Color(0.1f, 0.1f, 0.1f, 0.7f));
        bar.defaultBackingColor = new Color(0.3f, 0.3f, 0.3f, 0.5f);

        Color[] colors = { new(0.8f, 0.2f, 0.2f, 0.9f), new(0.9f, 0.6f, 0.1f, 0.9f), new(0.3f, 0.6f, 0.9f, 0.9f),
            new(0.6f, 0.3f, 0.8f, 0.9f), new(0.6f, 0.6f, 0.6f, 0.9f) };
        bar.afflictions = Enum.GetValues<CharacterAfflictions.STATUSTYPE>().Select(type =>
        {
            BarAffliction part = Scene.Rect(bar.transform, type.ToString()).gameObject.AddComponent<BarAffliction>();
            part.afflictionType = type;
            part.isPetrify = type == CharacterAfflictions.STATUSTYPE.Petrify;
            part.rtf = Scene.Rect(part.transform, "Bar");
            Scene.Image(part.rtf, "Fill", colors[(int)type], Image.Type.Tiled);
            part.icon = Scene.Image(part.transform, "Icon", Color.white);
            return part;
        }).ToArray();
    }
}

public static class Scene
{
    // One name tag per player, each given as `Status=amount` pairs split by commas, amounts 0 to 1
    // except Petrify's 0 to 100. An empty one is a tag whose character can't be read.
    public static UIPlayerNames NameTags(params string[] players)
    {
        UIPlayerNames names = new GameObject("UIPlayerNames").AddComponent<UIPlayerNames>();
        names.playerNameText = players.Select((player, i) =>
        {
            PlayerName tag = Rect(names.transform, "Name " + i).gameObject.AddComponent<PlayerName>();
            tag.text = Rect(tag.transform, "Text", 160f, 30f).gameObject.AddComponent<TextMeshProUGUI>();
            if (player != "") tag.characterInteractable = new() { character = Player(player) };
            return tag;
        }).ToArray();
        return names;
    }

    static Character Player(string statuses)
    {
        Character character = new();
        foreach (string pair in statuses.Split(','))
        {
            string[] status = pair.Split('=');
            float amount = float.Parse(status[1], CultureInfo.InvariantCulture);
            CharacterAfflictions.STATUSTYPE type = Enum.Parse<CharacterAfflictions.STATUSTYPE>(status[0], true);
            if (type == CharacterAfflictions.STATUSTYPE.Petrify) character.data.petrifyAmount = amount;
            else character.refs.afflictions.currentStatuses[(int)type] = amount;
        }
        return character;
    }

    internal static RectTransform Rect(Transform parent, string name, float width = 0f, float height = 0f)
    {
        RectTransform rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }

    internal static Image Image(Transform parent, string name, Color color, Image.Type type = UnityEngine.UI.Image.Type.Simple)
    {
        Image image = Rect(parent, name).gameObject.AddComponent<Image>();
        image.color = color;
        image.type = type;
        image.sprite = new Sprite();
        return image;
    }
}
