/*
 * Harmony patches that hook the game's terminal, player and round methods into CharacterMenu and
 * PlayerModelSync. Prefixes that return false skip the game's own method. That is how a SELECT
 * command replaces terminal parsing and how the open menu blocks movement, looking, jumping,
 * crouching, interaction and terminal input. Postfixes pass deaths, revives, ship resets and suit
 * rack changes to the menu, and a LateUpdate postfix reapplies synced models after other patches.
 */
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LethalCharacterSelect;

[HarmonyPatch(typeof(Terminal), nameof(Terminal.ParsePlayerSentence))]
internal static class CharacterTerminalPatch
{
    private static bool Prefix(Terminal __instance, ref TerminalNode __result)
    {
        if (!__instance.terminalInUse || __instance.screenText == null) return true;
        var input = __instance.screenText.text;
        var submitted = __instance.textAdded;

        // textAdded is the length of the command just typed at the end of screenText.text.
        if (submitted <= 0 || submitted > input.Length) return true;
        var command = input[^submitted..].Trim();
        const string verb = "select";
        // The check after the verb requires whitespace, so "selection" is passed on to the game
        // while "select" or "select x" is handled here.
        if (!command.StartsWith(verb, System.StringComparison.OrdinalIgnoreCase) ||
            (command.Length > verb.Length && !char.IsWhiteSpace(command[verb.Length]))) return true;
        var query = command[verb.Length..].Trim();

        var node = ScriptableObject.CreateInstance<TerminalNode>();
        // Every index field is set to -1 rather than left at 0, which would be a valid index.
        node.buyItemIndex = node.buyRerouteToMoon = node.shipUnlockableID = node.buyVehicleIndex = -1;
        node.creatureFileID = node.storyLogFileID = -1;
        node.clearPreviousText = true;
        node.displayText = (query.Length == 0
            ? "Type SELECT CHARACTER to browse, or SELECT followed by a character or suit name."
            : CharacterMenu.RequestTerminal(__instance, query)) + "\n\n";
        // A new node is created on every command, so each one is destroyed after 15 seconds to
        // keep instances from piling up.
        Object.Destroy(node, 15f);
        __result = node;
        // Returning false skips the game's own parsing so that only this node is shown.
        return false;
    }
}

[HarmonyPatch]
internal static class CharacterTerminalInputPatch
{
    /// <summary>
    /// While the menu is taking terminal input, Enter and Escape are withheld from the terminal.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.OnSubmit)), HarmonyPrefix]
    private static bool Submit(Terminal __instance) => !CharacterMenu.SuppressesTerminalInput(__instance);

    [HarmonyPatch(typeof(Terminal), "PressESC"), HarmonyPrefix]
    private static bool Exit(Terminal __instance) => !CharacterMenu.SuppressesTerminalInput(__instance);
}

[HarmonyPatch(typeof(PlayerControllerB), "OpenMenu_performed")]
internal static class PlayerMenuInputPatch
{
    /// <summary>
    /// Only the local player is affected. The pause menu is also blocked in the frame the character
    /// menu closes, so the key press that closes it does not open the pause menu as well.
    /// </summary>
    private static bool Prefix(PlayerControllerB __instance) => __instance != CharacterMenu.LocalPlayer ||
        (!CharacterSelection.MenuOpen && !CharacterMenu.ClosedThisFrame);
}

[HarmonyPatch(typeof(PlayerControllerB), "Update")]
internal static class PlayerMenuUpdatePatch
{
    [HarmonyPriority(Priority.First)]
    private static void Prefix(PlayerControllerB __instance, ref Vector3 ___walkForce, out bool? __state)
    {
        __state = null;
        if (__instance != CharacterMenu.LocalPlayer) return;
        CharacterMenu.Run();
        if (!CharacterMenu.BlocksMotion(__instance)) return;
        // The previous disableMoveInput value is kept so that it can be restored after Update,
        // rather than being left forced on.
        __state = __instance.disableMoveInput;
        __instance.disableMoveInput = true;
        __instance.moveInputVector = Vector2.zero;
        ___walkForce = Vector3.zero;
    }

    /// <summary>
    /// A finalizer runs even when Update throws, so the saved flag is always restored once it has
    /// been changed.
    /// </summary>
    private static void Finalizer(PlayerControllerB __instance, bool? __state)
    {
        if (__state.HasValue) __instance.disableMoveInput = __state.Value;
    }
}

[HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
internal static class PlayerModelLateUpdatePatch
{
    /// <summary>
    /// Runs last so that the synced model is enforced after every other LateUpdate postfix has run.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(PlayerControllerB __instance) => PlayerModelSync.EnforceLate(__instance);
}

[HarmonyPatch(typeof(PlayerControllerB), "KillPlayer")]
internal static class PlayerDeathPatch
{
    private static void Postfix(PlayerControllerB __instance)
    {
        // isPlayerDead is checked because KillPlayer can return without the player having died.
        if (__instance == CharacterMenu.LocalPlayer && __instance.isPlayerDead) CharacterMenu.OnLocalPlayerDied();
    }
}

[HarmonyPatch]
internal static class PlayerSelectorMotionPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(PlayerControllerB), "PlayerLookInput");
        yield return AccessTools.Method(typeof(PlayerControllerB), "Jump_performed");
        yield return AccessTools.Method(typeof(PlayerControllerB), "Crouch_performed");
    }

    /// <summary>
    /// Look, jump and crouch input are each skipped while the menu blocks motion for this player.
    /// </summary>
    private static bool Prefix(PlayerControllerB __instance) => !CharacterMenu.BlocksMotion(__instance);
}

[HarmonyPatch(typeof(StartOfRound), "Update")]
internal static class RoundMenuUpdatePatch
{
    /// <summary>
    /// The menu is also run from the round's Update, not only from the local player's Update.
    /// </summary>
    private static void Postfix() => CharacterMenu.Run();
}

[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ReviveDeadPlayers))]
internal static class RoundRevivePatch
{
    /// <summary>
    /// Runs last so that the menu sees players after other revive postfixes have finished.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix() => CharacterMenu.OnReviveDeadPlayers();
}

[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ResetShipFurniture))]
internal static class RoundShipResetPatch
{
    /// <summary>
    /// Brackets the ship reset so the menu can act on the state before and after it.
    /// </summary>
    private static void Prefix() => CharacterMenu.BeforeShipReset();
    private static void Postfix() => CharacterMenu.AfterShipReset();
}

[HarmonyPatch(typeof(UnlockableSuit), nameof(UnlockableSuit.SwitchSuitToThis))]
internal static class RackSuitSwitchPatch
{
    private static void Postfix(PlayerControllerB playerWhoTriggered)
    {
        var local = CharacterMenu.LocalPlayer;
        // A suit switch with no triggering player is also treated as a change to the local player.
        if (local != null && (playerWhoTriggered == null || playerWhoTriggered == local)) CharacterMenu.OnLocalSuitChanged();
    }
}

[HarmonyPatch(typeof(PlayerControllerB), "Interact_performed")]
internal static class PlayerSelectorInteractPatch
{
    /// <summary>
    /// Runs first so that a blocked interaction is cut off before other prefixes act on it.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(PlayerControllerB __instance) => !CharacterMenu.BlocksMotion(__instance);
}
