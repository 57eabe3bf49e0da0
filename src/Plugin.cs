using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace TeamVitals;

// A mod for the game PEAK. It adds a bar above other players' name tags showing their
// statuses, each drawn in the colour the game itself uses for that fill on the bar at the
// bottom of the screen. The name tags themselves are never changed.
[BepInPlugin(Guid, "TeamVitals", Version)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "quadero.peak.teamvitals";
    internal const string Version = "1.0.2";

    internal static ManualLogSource Log = null!;

    void Awake()
    {
        Log = Logger;
        // The setting is read only here, so a change takes effect on the next start; when it is
        // false no patch is applied and the plugin does nothing more.
        if (!Config.Bind("General", "Enabled", true,
            "Show a status bar above other players' name tags. Read once at start; restart the game after changing it.").Value)
        {
            Logger.LogInfo($"TeamVitals {Version} loaded. Enabled = false; nothing is patched.");
            return;
        }

        try
        {
            // Only NamePatch is applied. A failure is caught so the plugin still loads, and the
            // name tags simply get no bars.
            new Harmony(Guid).CreateClassProcessor(typeof(NamePatch)).Patch();
            Logger.LogInfo($"TeamVitals {Version} loaded. Patched the player name tags.");
        }
        catch (System.Exception exception)
        {
            Logger.LogError("TeamVitals: the player name tags were not patched; no bars are shown. " + exception.Message);
        }
    }
}

// Runs after the game updates one displayed player name. Each visible tag whose character
// can be read gets a bar, created on first need; the bar is hidden when there is no
// character to read. A bar whose update throws is marked broken and stays hidden, and only
// the first such error is logged.
[HarmonyPatch(typeof(UIPlayerNames), nameof(UIPlayerNames.UpdateName))]
internal static class NamePatch
{
    static bool errorLogged;

    static void Postfix(UIPlayerNames __instance, int index)
    {
        // Declared outside the try so the catch can mark and hide the bar that threw.
        VitalsBar? bar = null;
        try
        {
            if (__instance.playerNameText == null || index < 0 || index >= __instance.playerNameText.Length) return;

            PlayerName? displayed = __instance.playerNameText[index];
            // An inactive tag is skipped. Its bar lives on the tag's object, so it is already
            // hidden with it.
            if (displayed == null || !displayed.gameObject.activeSelf) return;

            // The bar, if one was made, lives on the tag's own object.
            bar = displayed.GetComponent<VitalsBar>();
            if (bar != null && bar.Broken) return;

            Character? character = displayed.characterInteractable != null
                ? displayed.characterInteractable.character
                : null;
            if (character == null || character.refs == null || character.refs.afflictions == null || character.data == null)
            {
                if (bar != null) bar.Hide();
                return;
            }

            // Create returns null while the base bar is not ready or after giving up, and another
            // attempt is made on the next update.
            if (bar == null) bar = VitalsBar.Create(displayed);
            if (bar != null) bar.Show(character);
        }
        catch (System.Exception exception)
        {
            // A failing bar is hidden for good, and only the first failure is logged.
            if (bar != null)
            {
                bar.Broken = true;
                bar.Hide();
            }

            // The flag is static and shared by every bar, so one failure silences the log for all
            // of them.
            if (errorLogged) return;
            errorLogged = true;
            Plugin.Log.LogError("TeamVitals: updating a bar failed; that bar is hidden and further errors are not logged. " + exception);
        }
    }
}
