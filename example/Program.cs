// The start: does the loader's and the game's part for the plugin, and no more. Each argument is
// one player's statuses (see Scene.NameTags); under each tag, every active object that the plugin
// made is printed.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// As the loader does: Plugin's Awake reads the config and patches.
new GameObject("BepInEx").AddComponent<TeamVitals.Plugin>();
// As the game's scene holds them: the HUD with its base status bar, and the name tags.
new GameObject("GUIManager").AddComponent<GUIManager>();
UIPlayerNames names = Scene.NameTags(args);
// As one frame of the game does.
for (int i = 0; i < args.Length; i++) names.UpdateName(i, true);

for (int i = 0; i < args.Length; i++)
{
    Console.WriteLine($"Tag {i} \"{args[i]}\":");
    Print(names.playerNameText[i].transform, "  ");
}

// The name text is the game's, so it is left out.
static void Print(Transform parent, string indent)
{
    for (int i = 0; i < parent.childCount; i++)
    {
        RectTransform rect = (RectTransform)parent.GetChild(i);
        if (!rect.gameObject.activeSelf || rect.GetComponent<TextMeshProUGUI>() != null) continue;
        Image image = rect.GetComponent<Image>();
        Console.WriteLine($"{indent}{rect.gameObject.name}: {rect.sizeDelta.x} x {rect.sizeDelta.y} at " +
            $"({rect.anchoredPosition.x}, {rect.anchoredPosition.y})" + (image != null ? $", {image.color}" : ""));
        Print(rect, indent + "  ");
    }
}
