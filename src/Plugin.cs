/*
 * Sets up the add-on when the plugin loads: it reads the menu key from config, prepares the
 * character menu, and installs a lookup that returns network-synced character ids for other
 * players. It then detaches syncing on application quit and applies Harmony patches to player,
 * round, suit-rack, selector and terminal code.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LethalCharacterSelect
{
    [BepInPlugin(CharacterSelection.PluginId, "Lethal Character Select", "0.3.4")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log { get; private set; }

        private void Awake()
        {
            // The static Log is set before anything else runs, so the initialization steps below
            // can already use it.
            Log = Logger;
            // Bind reads the saved key or creates the entry with F6 as its default.
            var menuKey = Config.Bind("Controls", "OpenCharacterSelect", Key.F6, "Open or close character selection.");
            CharacterMenu.Initialize(menuKey, Config, Logger);
            // The lookup returns null for the local player and the synced id for every other
            // player.
            CharacterSelection.SyncedCharacterLookup = (player) =>
            {
                return player == CharacterMenu.LocalPlayer ? null : CharacterSync.SyncedCharacterId(player);
            };
            Application.quitting += CharacterSync.Detach;
            var harmony = new Harmony(CharacterSelection.PluginId);
            PlayerModelSync.Install(harmony);
            harmony.CreateClassProcessor(typeof(PlayerMenuInputPatch)).Patch();
            harmony.CreateClassProcessor(typeof(PlayerMenuUpdatePatch)).Patch();
            harmony.CreateClassProcessor(typeof(PlayerModelLateUpdatePatch)).Patch();
            harmony.CreateClassProcessor(typeof(PlayerDeathPatch)).Patch();
            harmony.CreateClassProcessor(typeof(RoundMenuUpdatePatch)).Patch();
            harmony.CreateClassProcessor(typeof(RoundRevivePatch)).Patch();
            harmony.CreateClassProcessor(typeof(RoundShipResetPatch)).Patch();
            harmony.CreateClassProcessor(typeof(RackSuitSwitchPatch)).Patch();
            harmony.CreateClassProcessor(typeof(PlayerSelectorMotionPatch)).Patch();
            harmony.CreateClassProcessor(typeof(PlayerSelectorInteractPatch)).Patch();
            harmony.CreateClassProcessor(typeof(CharacterTerminalPatch)).Patch();
            harmony.CreateClassProcessor(typeof(CharacterTerminalInputPatch)).Patch();
            // The message reports the bound key value, which may differ from the F6 default.
            Logger.LogInfo($"Character selector hooked into LC player and round updates. Open key: {menuKey.Value}.");
        }
    }
}
