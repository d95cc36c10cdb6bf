// One ship for the whole run, as the game loads the plug-in once: Plugin.Awake runs a single time,
// and each test starts from Fresh.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BBPlusStudent.LCIntegration;
using BepInEx.Logging;
using GameNetcodeStuff;
using LethalCharacterSelect.Example;
using RE4Leon;
using Unity.Netcode;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LethalCharacterSelect.Tests;

internal static class Play
{
    internal static readonly List<string> Log = new();
    internal static readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "lcs-tests-" + Guid.NewGuid().ToString("N"));
    private static Ship ship;
    internal static string[] StartLog { get; private set; }

    /// <summary>The ship with the local player alive in the ship as the employee in suit 0, nothing open or armed.</summary>
    internal static Ship Fresh()
    {
        if (ship == null)
        {
            ManualLogSource.Written += Log.Add;
            ship = new Ship(ConfigPath, port: 0);
            ship.Frames();
            StartLog = Log.ToArray();
        }
        var local = ship.Local;
        ship.Terminal.QuitTerminal();
        LeonPlugin.MenuOpen = local.isTypingChat = local.isGrabbingObjectAnimation = local.quickMenuManager.isMenuOpen = false;
        if (local.isPlayerDead) ship.Round.ReviveDeadPlayers();
        local.isInHangarShipRoom = true;
        foreach (var player in ship.Round.allPlayerScripts)
            foreach (var provider in CharacterSelection.Registered.Where(provider => provider.IsActive(player)))
                provider.Request(player, false);
        StudentMode.SetStudent(ship.Peer, false);
        UnityEngine.Object.Destroy(local.GetComponent<ModelReplacement.BodyReplacementBase>());
        UnlockableSuit.SwitchSuitForPlayer(local, 0);
        ship.Peer.isPlayerControlled = false;
        // A scene change while not listening drops the menu, the restore and the synced entries.
        var network = NetworkManager.Singleton;
        NetworkManager.Singleton = null;
        SceneManager.LoadScene("Fresh");
        NetworkManager.Singleton = network;
        ship.Frames(3);
        Log.Clear();
        return ship;
    }

    /// <summary>Runs frames for the given seconds of game time.</summary>
    internal static void Seconds(this Ship ship, float seconds) => ship.Frames((int)(seconds * 60) + 1);

    internal static bool Logged(string text) => Log.Any(line => line.Contains(text));
}
