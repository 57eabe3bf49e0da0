using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TeamVitals;

// The bar above one player's name tag: a rim in the outline colour of the status bar at
// the bottom of the screen, a backing in that bar's surround colour, a health fill in its
// stamina colour, and one segment per status in that part's own colour, laid in from the
// bar's right end in the base bar's order. Petrification is read from the character's
// data, the other statuses from its afflictions. Each active status also shows its icon in
// a centred row above the bar. Both are placed from the top centre of the name text on
// every update.
internal sealed class VitalsBar : MonoBehaviour
{
    const float Width = 110f;
    const float Height = 10f;
    const float Border = 1.5f;
    const float IconSize = 14f;
    const float Gap = 3f;

    /// <summary>
    /// Once set, no tag gets a new bar for the rest of the session. Bars that already exist keep
    /// working.
    /// </summary>
    static bool unavailable;
    static bool partsLogged;

    // How many name updates may pass with no base bar to copy before saying so.
    const int WaitsBeforeWarning = 600;
    static int waits;

    // Each status's segment and icon, in the base bar's order; `values` holds their amounts.
    readonly List<Part> parts = new();
    readonly List<GameObject> made = new();
    float[] values = new float[0];

    // Set when updating this bar threw; such a bar stays hidden.
    internal bool Broken;

    RectTransform root = null!;
    RectTransform health = null!;
    RectTransform icons = null!;
    RectTransform text = null!;
    float minWidth;

    // The base bar may not exist the first few times the patch runs, so a failed attempt is
    // not remembered. Once it has failed reading the base bar itself, the mod gives up
    // rather than trying again on every update; until then the game may simply not be
    // ready yet, and only a warning is logged after a while.
    internal static VitalsBar? Create(PlayerName name)
    {
        if (unavailable) return null;

        StaminaBar? source = GUIManager.instance != null ? GUIManager.instance.bar : null;
        if (name.text == null || source == null || source.afflictions == null)
        {
            // The test is for equality, so the warning is logged once, when the count reaches 600,
            // and not on later tries.
            if (++waits == WaitsBeforeWarning)
                Plugin.Log.LogWarning($"TeamVitals: the base status bar or name text is still not ready after {WaitsBeforeWarning} tries; no bars yet.");
            return null;
        }
        // A zero width would divide by zero in Build's minWidth, so it counts as unusable rather
        // than not ready.
        if (source.fullBar == null || source.fullBar.sizeDelta.x <= 0f || source.afflictions.Length == 0)
        {
            GiveUp("the base status bar has no size or no affliction parts");
            return null;
        }

        // The component is added before Build so that the objects Build makes are parented under
        // the tag. On any failure they are removed with it.
        VitalsBar bar = name.gameObject.AddComponent<VitalsBar>();
        try
        {
            bar.Build(name, source);
            if (bar.parts.Count > 0) return bar;
            GiveUp("none of the base status bar's affliction parts could be read");
        }
        catch (System.Exception exception)
        {
            GiveUp($"building a bar failed: {exception.Message}");
        }

        bar.Discard();
        return null;
    }

    static void GiveUp(string reason)
    {
        unavailable = true;
        Plugin.Log.LogWarning($"TeamVitals: {reason}; no new bars are made.");
    }

    // Destroying the component leaves the objects it made, so they are destroyed as well.
    void Discard()
    {
        foreach (GameObject gameObject in made)
            if (gameObject != null) Object.Destroy(gameObject);
        Object.Destroy(this);
    }

    // Copies colours and sprites from the status bar at the bottom of the screen.
    void Build(PlayerName name, StaminaBar source)
    {
        text = name.text.rectTransform;
        // Scales the base bar's minimum segment width to this bar. For example, a base bar 550
        // wide with a minimum of 25 gives 110 * 25 / 550 = 5.
        minWidth = Width * source.minAfflictionWidth / source.fullBar.sizeDelta.x;

        List<string> missing = new();
        Image? backing = source.backing;
        if (backing == null || backing.sprite == null) missing.Add("backing sprite");
        // The base backing's height over this bar's 10. A height of 20 gives 2, which halves the
        // copied corners to suit the shorter bar.
        float cornerScale = (backing != null && backing.rectTransform.rect.height > 0f
            ? backing.rectTransform.rect.height
            : Height) / Height;

        Image? staminaFill = FillOf(source.staminaBar);
        if (staminaFill == null) missing.Add("stamina color");
        Color fill = staminaFill != null ? staminaFill.color : Color.white;
        // Alpha is forced to 1 so a translucent source colour still draws solid.
        fill.a = 1f;

        Image? outline = FindImage(source.transform, "OutlineMask/Outline/OutlineImage");
        if (outline == null) missing.Add("outline color");
        Color rim = outline != null ? outline.color : new Color(0f, 0f, 0f, 0.85f);
        rim.a = 1f;
        Color surround = source.defaultBackingColor;
        surround.a = 1f;

        // A rim, then the backing, which masks the health fill and the status segments
        // placed inside it.
        root = NewRect("TeamVitals", transform, new Vector2(Width, Height));

        CopyShape(NewImage("Rim", root, new Vector2(Width + Border * 2, Height + Border * 2), rim),
            backing, cornerScale);

        Image back = NewImage("Back", root, new Vector2(Width, Height), surround);
        CopyShape(back, backing, cornerScale);
        // The backing is drawn and also clips its children, so segments and the health fill keep
        // its rounded shape.
        back.gameObject.AddComponent<Mask>().showMaskGraphic = true;

        RectTransform backingRect = back.rectTransform;
        Image healthFill = NewImage("Health", backingRect, new Vector2(Width, Height), fill);
        CopyShape(healthFill, staminaFill, cornerScale);
        health = healthFill.rectTransform;
        // With a left pivot placed at the backing's left edge (-55), the fill grows rightwards as
        // its width rises.
        health.pivot = new Vector2(0f, 0.5f);
        health.anchoredPosition = new Vector2(-Width / 2, 0f);

        // The active icons get their own row above the bar, beside `root` rather than in it.
        icons = NewRect("TeamVitals icons", transform, new Vector2(Width, IconSize));

        for (int i = 0; i < source.afflictions.Length; i++)
        {
            BarAffliction affliction = source.afflictions[i];
            // A null part is skipped, so `parts` can be shorter than the base bar's list. `values`
            // follows `parts`, not the source.
            if (affliction == null) { missing.Add($"part {i}"); continue; }

            // A part's colour comes from its fill, else from its icon.
            Image? partFill = FillOf(affliction.rtf) ?? FillOf(affliction.transform);
            if (partFill == null) missing.Add($"{affliction.afflictionType} color");
            Color color = partFill != null
                ? partFill.color
                : affliction.icon != null ? affliction.icon.color : Color.gray;
            color.a = 1f;

            Image part = NewImage($"Segment {affliction.afflictionType}", backingRect,
                new Vector2(0f, Height), color);
            CopyTiles(part, partFill, cornerScale);
            RectTransform segment = part.rectTransform;
            // With a right pivot, anchoredPosition marks the segment's right end and its width
            // extends leftwards.
            segment.pivot = new Vector2(1f, 0.5f);
            segment.gameObject.SetActive(false);

            Image? icon = null;
            if (affliction.icon != null && affliction.icon.sprite != null)
            {
                icon = NewImage($"Icon {affliction.afflictionType}", icons,
                    new Vector2(IconSize, IconSize), affliction.icon.color);
                icon.sprite = affliction.icon.sprite;
                icon.preserveAspect = true;
                icon.gameObject.SetActive(false);
            }
            else missing.Add($"{affliction.afflictionType} icon");

            parts.Add(new Part { Type = affliction.afflictionType, IsPetrify = affliction.isPetrify,
                Segment = segment, Icon = icon });
        }

        values = new float[parts.Count];
        // The flag is static, so the list of incomplete parts is logged only for the first bar
        // built.
        if (missing.Count > 0 && !partsLogged)
        {
            partsLogged = true;
            Plugin.Log.LogWarning($"TeamVitals: some base status bar parts are incomplete ({string.Join(", ", missing)}); they are shown without them.");
        }
    }

    // Hiding the icon row hides every icon in it.
    internal void Hide()
    {
        if (root != null) root.gameObject.SetActive(false);
        if (icons != null) icons.gameObject.SetActive(false);
    }

    internal void Show(Character character)
    {
        // Petrification arrives as data.petrifyAmount in 0-100.
        for (int i = 0; i < parts.Count; i++)
            values[i] = parts[i].IsPetrify ? character.data.petrifyAmount / 100f
                : character.refs.afflictions.GetCurrentStatus(parts[i].Type);

        // The bar sits just above the top centre of the name text, and the icon row above
        // the bar.
        Vector3 origin = transform.InverseTransformPoint(
            text.TransformPoint(new Vector3(text.rect.center.x, text.rect.yMax, 0f)));
        root.localPosition = origin + new Vector3(0f, 9.5f, 0f);
        icons.localPosition = origin + new Vector3(0f, 26f, 0f);

        // Segments fill in from the bar's right end leftwards, in the base bar's order.
        float start = Width / 2f;
        float swept = 0f;
        int shown = 0;

        for (int i = 0; i < parts.Count; i++)
        {
            Part part = parts[i];
            // Amounts of 0.01 or less count as inactive and get neither a segment nor an icon.
            bool active = values[i] > 0.01f;
            // A status that would start past the bar's end gets no segment, but keeps its icon.
            bool visible = active && swept < Width;
            part.Segment.gameObject.SetActive(visible);
            if (visible)
            {
                // A segment is at least minWidth and never more than the room left. For example,
                // with 100 swept, a value of 0.3 (33 wide) is cut to 10.
                float width = Mathf.Min(Mathf.Max(Width * values[i], minWidth), Width - swept);
                part.Segment.sizeDelta = new Vector2(width, Height);
                part.Segment.anchoredPosition = new Vector2(start - swept, 0f);
                swept += width;
            }
            if (part.Icon != null)
            {
                part.Icon.gameObject.SetActive(active);
                if (active) shown++;
            }
        }

        // Health fills from the left and is capped at the width the segments leave free, so the
        // two never overlap. For example, a status sum of 0.4 gives 66, and a sweep of 60 cuts that
        // to 50.
        health.sizeDelta = new Vector2(Mathf.Clamp(Width * (1f - character.refs.afflictions.statusSum), 0f, Width - swept), Height);

        // The active icons are centred in their row.
        float pitch = IconSize + Gap;
        // The x of the first icon's centre. Three icons give -(42 + 6) / 2 + 7 = -17, then 0 and
        // 17.
        float placed = -(shown * IconSize + Mathf.Max(0, shown - 1) * Gap) / 2f + IconSize / 2f;

        foreach (Part part in parts)
        {
            // This relies on the activeSelf set in the loop above.
            if (part.Icon == null || !part.Icon.gameObject.activeSelf) continue;
            part.Icon.rectTransform.anchoredPosition = new Vector2(placed, 0f);
            placed += pitch;
        }

        // Both are re-enabled on every update, which undoes an earlier Hide.
        root.gameObject.SetActive(true);
        icons.gameObject.SetActive(true);
    }

    // Copies a sliced sprite, scaling its corners with the base bar's height.
    static void CopyShape(Image target, Image? source, float cornerScale)
    {
        // Only a sliced source is copied. Otherwise the target stays a plain rectangle in its
        // colour.
        if (source == null || source.sprite == null || source.type != Image.Type.Sliced) return;
        target.sprite = source.sprite;
        target.type = Image.Type.Sliced;
        target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier * cornerScale;
    }

    // Copies a tiled sprite at the same scale; any other type leaves the plain colour.
    static void CopyTiles(Image target, Image? source, float scale)
    {
        if (source == null || source.sprite == null || source.type != Image.Type.Tiled) return;
        target.sprite = source.sprite;
        target.type = Image.Type.Tiled;
        target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier * scale;
    }

    // A part's fill is its `Fill` child; the part's own graphic is the fallback.
    static Image? FillOf(Transform? part)
    {
        if (part == null) return null;
        Image? fill = FindImage(part, "Fill");
        return fill != null ? fill : part.GetComponent<Image>();
    }

    static Image? FindImage(Transform? parent, string path)
    {
        Transform? transform = parent != null ? parent.Find(path) : null;
        return transform != null ? transform.GetComponent<Image>() : null;
    }

    RectTransform NewRect(string name, Transform parent, Vector2 size)
    {
        GameObject gameObject = new(name, typeof(RectTransform));
        // Recorded so that Discard can destroy it.
        made.Add(gameObject);
        RectTransform rect = (RectTransform)gameObject.transform;
        rect.SetParent(parent, false);
        // Centre anchors make anchoredPosition relative to the parent's centre, so ±55 are the
        // bar's ends.
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = size;
        return rect;
    }

    Image NewImage(string name, Transform parent, Vector2 size, Color color)
    {
        GameObject gameObject = NewRect(name, parent, size).gameObject;
        Image image = gameObject.AddComponent<Image>();
        image.color = color;
        // The bar does not take pointer hits, so it never blocks clicks on the UI beneath it.
        image.raycastTarget = false;
        return image;
    }

    sealed class Part
    {
        public CharacterAfflictions.STATUSTYPE Type;
        public bool IsPetrify;
        public RectTransform Segment = null!;
        public Image? Icon;
    }
}
