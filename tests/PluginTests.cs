/*
 * Tests the name-tag vitals bar end to end: each fact loads the plugin, builds a HUD whose status
 * bar the patch copies, makes name tags from status strings through Scene.NameTags, calls
 * UpdateName, then finds the added parts by child path and checks size, position, colour and
 * activity. Log lines are checked by counting text in the captured console output. The
 * constructor's Reset runs before every fact and Dispose restores the console afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TeamVitals.Tests;

// Each test runs the plugin as the example does: loaded as the loader loads it, then the game's
// HUD, name tags and UpdateName. The plugin keeps session-wide state (the patch and the static
// flags of VitalsBar and NamePatch), so each test starts it afresh; one class's tests run one at
// a time.
public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// The real console, captured before Reset redirects output, so Dispose can put it back.
    /// </summary>
    readonly TextWriter console = Console.Out;
    /// <summary>
    /// Replaced on every Reset, so Count sees only the current test's output.
    /// </summary>
    StringWriter log = new();

    public PluginTests() => Reset();

    public void Dispose() => Console.SetOut(console);

    void Reset()
    {
        // Removes every patch under the plugin's id, so a Load in this test adds exactly the one
        // postfix that LoadPatchesTheNameTags expects.
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        // The ! means a missing type makes every test fail in the constructor.
        foreach (string type in new[] { "TeamVitals.VitalsBar", "TeamVitals.NamePatch" })
            foreach (FieldInfo field in typeof(Plugin).Assembly.GetType(type)!.GetFields(BindingFlags.Static | BindingFlags.NonPublic))
                if (!field.IsLiteral) field.SetValue(null, Activator.CreateInstance(field.FieldType));
        // With no HUD singleton, a test that never calls Hud runs without a base bar, as
        // WaitsForTheBaseBarAndWarnsOnce needs.
        GUIManager.instance = null;
        Console.SetOut(log = new StringWriter());
    }

    /// <summary>
    /// Splitting on the text gives one more piece than it has matches: a log holding the text twice
    /// splits into three pieces, so the count is 2.
    /// </summary>
    int Count(string text) => log.ToString().Split(text).Length - 1;

    static void Load() => new GameObject("BepInEx").AddComponent<Plugin>();

    /// <summary>
    /// Each call makes a new GUIManager and returns its bar, so tests can spoil the bar's parts
    /// before the tags are updated.
    /// </summary>
    static StaminaBar Hud() => new GameObject("GUIManager").AddComponent<GUIManager>().bar;

    static UIPlayerNames Shown(params string[] players)
    {
        // The HUD comes first, so the first UpdateName already finds the base bar.
        Hud();
        UIPlayerNames names = Scene.NameTags(players);
        Update(names);
        return names;
    }

    static void Update(UIPlayerNames names)
    {
        // Passes true for every tag; only UnreadableCharacterHidesTheBarAndInactiveTagIsSkipped
        // passes false.
        for (int i = 0; i < names.playerNameText.Length; i++) names.UpdateName(i, true);
    }

    /// <summary>
    /// Returns null when the patch built nothing under that tag. The tag argument picks which
    /// player's name text to search.
    /// </summary>
    static RectTransform? Find(UIPlayerNames names, string path, int tag = 0) =>
        (RectTransform?)names.playerNameText[tag].transform.Find(path);

    /// <summary>
    /// Uses activeSelf, so a part counts as active by its own flag even if a parent is switched
    /// off.
    /// </summary>
    static bool Active(UIPlayerNames names, string path, int tag = 0) => Find(names, path, tag)?.gameObject.activeSelf == true;

    static Image ImageOf(UIPlayerNames names, string path) => Find(names, path)!.GetComponent<Image>();

    [Fact]
    public void LoadPatchesTheNameTags()
    {
        Load();
        Assert.Equal(1, Count("[Info: TeamVitals] TeamVitals 1.0.2 loaded. Patched the player name tags."));
        // Assert.Single fails on zero postfixes or on more than one, so a double patch is caught.
        Patch postfix = Assert.Single(Harmony.GetPatchInfo(typeof(UIPlayerNames).GetMethod("UpdateName"))!.Postfixes);
        Assert.Equal("NamePatch", postfix.PatchMethod.DeclaringType!.Name);
    }

    [Fact]
    public void SwitchedOffPatchesNothing()
    {
        Directory.CreateDirectory("BepInEx/config");
        // The file must exist before Load reads it. The finally deletes it even if Load throws, so
        // later tests load with default settings.
        File.WriteAllText("BepInEx/config/quadero.peak.teamvitals.cfg", "[General]\nEnabled = false\n");
        try { Load(); }
        finally { File.Delete("BepInEx/config/quadero.peak.teamvitals.cfg"); }
        // The tags still update normally; nothing is added to them.
        UIPlayerNames names = Shown("Cold=0.2");

        Assert.Equal(1, Count("TeamVitals 1.0.2 loaded. Enabled = false; nothing is patched."));
        Assert.Null(Find(names, "TeamVitals"));
    }

    [Fact]
    public void BarShowsHealthAndStatusesAboveTheName()
    {
        Load();
        UIPlayerNames names = Shown("Cold=0.2,Petrify=30");

        // The name text is 30 high, so its top is at 15.
        Assert.Equal(new Vector3(0f, 24.5f, 0f), Find(names, "TeamVitals")!.localPosition);
        Assert.Equal(new Vector2(113f, 13f), Find(names, "TeamVitals/Rim")!.sizeDelta);
        Assert.Equal(new Color(0.1f, 0.1f, 0.1f, 1f), ImageOf(names, "TeamVitals/Rim").color);
        Assert.Equal(new Color(0.3f, 0.3f, 0.3f, 1f), ImageOf(names, "TeamVitals/Back").color);
        // Back reuses the very sprite object of the HUD bar's backing.
        Assert.Same(GUIManager.instance.bar.backing.sprite, ImageOf(names, "TeamVitals/Back").sprite);
        // Health is 110 x 0.8 = 88, capped at the 55 that Cold (22) and Petrify (30 / 100, 33) leave.
        RectTransform health = Find(names, "TeamVitals/Back/Health")!;
        // Health (55), Cold (22) and Petrify (33) add up to the full 110.
        Assert.Equal((new Vector2(55f, 10f), new Vector2(-55f, 0f)), (health.sizeDelta, health.anchoredPosition));
        Assert.Equal(new Color(0.9f, 0.8f, 0.2f, 1f), ImageOf(names, "TeamVitals/Back/Health").color);
        RectTransform cold = Find(names, "TeamVitals/Back/Segment Cold")!, petrify = Find(names, "TeamVitals/Back/Segment Petrify")!;
        Assert.Equal((new Vector2(22f, 10f), new Vector2(55f, 0f)), (cold.sizeDelta, cold.anchoredPosition));
        Assert.Equal((new Vector2(33f, 10f), new Vector2(33f, 0f)), (petrify.sizeDelta, petrify.anchoredPosition));
        Assert.Equal(new Color(0.3f, 0.6f, 0.9f, 1f), ImageOf(names, "TeamVitals/Back/Segment Cold").color);
        Assert.False(Active(names, "TeamVitals/Back/Segment Injury"));
    }

    [Fact]
    public void SegmentsKeepTheMinimumAndTheRoomLeft()
    {
        Load();
        // At 110 wide, Injury gives 2.2, Hunger 1.1, Cold 55 and Poison 99.
        UIPlayerNames names = Shown("Injury=0.02,Hunger=0.01,Cold=0.5,Poison=0.9");

        // Injury's 2.2 is widened to 5, Hunger's 0.01 is inactive, and Poison's 99 is cut to 50.
        RectTransform[] segments = new[] { "Injury", "Cold", "Poison" }.Select(status => Find(names, "TeamVitals/Back/Segment " + status)!).ToArray();
        // Poison's 50 is what is left of 110 after Injury's 5 and Cold's 55.
        Assert.Equal(new[] { 5f, 55f, 50f }, segments.Select(segment => segment.sizeDelta.x));
        // Each x is the previous x minus the previous segment's width: 55 - 5 = 50, then 50 - 55 =
        // -5.
        Assert.Equal(new[] { 55f, 50f, -5f }, segments.Select(segment => segment.anchoredPosition.x));
        Assert.False(Active(names, "TeamVitals/Back/Segment Hunger") || Active(names, "TeamVitals icons/Icon Hunger"));
        // A status sum above 1 leaves no health.
        Assert.Equal(0f, Find(names, "TeamVitals/Back/Health")!.sizeDelta.x);
    }

    [Fact]
    public void IconsAreCentredAndKeptWithNoRoomForASegment()
    {
        Load();
        // Injury at 1 fills all 110, so Cold and Poison have no room for segments, but their icons
        // stay.
        UIPlayerNames names = Shown("Injury=1,Cold=0.2,Poison=0.1");

        Assert.Equal(new Vector3(0f, 41f, 0f), Find(names, "TeamVitals icons")!.localPosition);
        // Three icons, 17 apart, are centred on 0.
        Assert.Equal(new[] { -17f, 0f, 17f }, new[] { "Injury", "Cold", "Poison" }.Select(status => Find(names, "TeamVitals icons/Icon " + status)!.anchoredPosition.x));
        Assert.True(Active(names, "TeamVitals icons/Icon Cold"));
        Assert.False(Active(names, "TeamVitals/Back/Segment Cold"));
    }

    [Fact]
    public void PartsTakeTheirColoursAndShapes()
    {
        Load();
        StaminaBar bar = Hud();
        // Cold has no fill, so its colour comes from its icon; Poison has no icon.
        bar.afflictions[2].rtf = null;
        bar.afflictions[3].icon = null;
        // Two tags are made, so the warning about incomplete parts is shown to be logged only once
        // across tags.
        UIPlayerNames names = Scene.NameTags("Cold=0.2,Poison=0.2,Injury=0.2", "Cold=0.2");
        Update(names);

        Assert.Equal(Color.white, ImageOf(names, "TeamVitals/Back/Segment Cold").color);
        Assert.Null(Find(names, "TeamVitals icons/Icon Poison"));
        Assert.Equal(1, Count("some base status bar parts are incomplete (Cold color, Poison icon)"));
        Image injury = ImageOf(names, "TeamVitals/Back/Segment Injury");
        // Segments are tiled and Back is sliced, both with a pixels-per-unit multiplier of 2.
        Assert.Equal((Image.Type.Tiled, 2f, new Color(0.8f, 0.2f, 0.2f, 1f)), (injury.type, injury.pixelsPerUnitMultiplier, injury.color));
        Image back = ImageOf(names, "TeamVitals/Back");
        Assert.Equal((Image.Type.Sliced, 2f), (back.type, back.pixelsPerUnitMultiplier));
    }

    [Fact]
    public void UnreadableCharacterHidesTheBarAndInactiveTagIsSkipped()
    {
        Load();
        UIPlayerNames names = Shown("Cold=0.2");
        // The interactable is kept so it can be restored after being set to null.
        PlayerName tag = names.playerNameText[0];
        CharacterInteractable player = tag.characterInteractable;

        tag.characterInteractable = null;
        // Without a readable character, the bar and the icon row are hidden, not removed;
        // restoring the character shows them again on the next update.
        names.UpdateName(0, true);
        Assert.False(Active(names, "TeamVitals") || Active(names, "TeamVitals icons"));
        tag.characterInteractable = player;
        names.UpdateName(0, true);
        Assert.True(Active(names, "TeamVitals") && Active(names, "TeamVitals icons"));

        UIPlayerNames hidden = Scene.NameTags("Cold=0.2");
        // Passing false for a tag that is not shown means the patch builds nothing at all.
        hidden.UpdateName(0, false);
        Assert.Null(Find(hidden, "TeamVitals"));
    }

    [Fact]
    public void WaitsForTheBaseBarAndWarnsOnce()
    {
        Load();
        UIPlayerNames names = Scene.NameTags("Cold=0.2");
        // With no HUD, 599 updates log nothing. The 600th logs the warning and the 601st does not
        // repeat it.
        for (int i = 0; i < 599; i++) names.UpdateName(0, true);
        Assert.Equal(0, Count("still not ready"));
        names.UpdateName(0, true);
        names.UpdateName(0, true);
        Assert.Equal(1, Count("still not ready after 600 tries"));
        Assert.Null(Find(names, "TeamVitals"));

        // Once a HUD exists, the next update builds the bar, so waiting never gives up for good.
        Hud();
        names.UpdateName(0, true);
        Assert.True(Active(names, "TeamVitals"));
    }

    [Fact]
    public void GivesUpOnAnUnusableBaseBar()
    {
        // Each entry breaks the base bar in a different way.
        Action<StaminaBar>[] spoils =
        {
            bar => bar.fullBar.sizeDelta = new Vector2(0f, 20f),
            bar => bar.afflictions = new BarAffliction[] { null! },
            // A backing with no RectTransform makes the build throw.
            bar => bar.backing = new GameObject("Backing").AddComponent<Image>(),
        };
        foreach (Action<StaminaBar> spoil in spoils)
        {
            // Reset runs inside the loop, so the given-up state from the previous case does not
            // carry over, and Load patches again.
            Reset();
            Load();
            spoil(Hud());
            UIPlayerNames names = Scene.NameTags("Cold=0.2", "Cold=0.2");
            // Only tag 0 meets the broken bar. Tag 1 is first updated after a sound HUD exists,
            // yet it still gets nothing.
            names.UpdateName(0, true);
            // A sound base bar later brings no bars.
            Hud();
            Update(names);

            Assert.Equal(1, Count("no new bars are made"));
            Assert.Null(Find(names, "TeamVitals"));
            Assert.Null(Find(names, "TeamVitals", 1));
        }
    }

    [Fact]
    public void AFailingBarStaysHiddenAndIsLoggedOnce()
    {
        Load();
        UIPlayerNames names = Shown("Cold=0.2", "Cold=0.2");
        CharacterAfflictions first = names.playerNameText[0].characterInteractable.character.refs.afflictions;
        float[] statuses = first.currentStatuses;
        // Empty status arrays make the update throw for both tags.
        first.currentStatuses = names.playerNameText[1].characterInteractable.character.refs.afflictions.currentStatuses = new float[0];

        Update(names);
        // Two failing tags still give a single log line.
        Assert.Equal(1, Count("updating a bar failed"));
        Assert.False(Active(names, "TeamVitals") || Active(names, "TeamVitals icons") || Active(names, "TeamVitals", 1));
        first.currentStatuses = statuses;
        Update(names);
        // Restoring the first player's statuses does not bring its bar back: once a bar fails, it
        // stays hidden.
        Assert.False(Active(names, "TeamVitals"));
    }
}
