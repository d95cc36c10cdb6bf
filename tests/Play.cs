// One ship for the whole run, as the game loads the plug-in once: Plugin.Awake runs a single time,
// and each test starts from Fresh.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BBPlusStudent.LCIntegration;
using BepInEx.Logging;
using GameNetcodeStuff;
using LethalCharacterSelect.Example;
using RE4Leon;
using Unity.Netcode;
using UnityEngine;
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
        ModelReplacement.ModelReplacementAPI.RemovePlayerModelReplacement(local);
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

    /// <summary>Runs frames until the condition holds, for messages that cross a socket.</summary>
    internal static void Until(this Ship ship, Func<bool> done)
    {
        for (var waited = 0; waited < 400 && !done(); waited++)
        {
            ship.Frames();
            Thread.Sleep(5);
        }
        Assert.True(done());
    }
}

/// <summary>A second copy of the game joined to the ship, speaking the sync channel's bytes by hand.</summary>
internal sealed class Peer : IDisposable
{
    internal const string Channel = "LethalCharacterSelect/v1";
    internal readonly NetworkManager Network = new GameObject("Peer network").AddComponent<NetworkManager>();
    internal readonly List<(ulong Owner, string Character, int Suit)> Received = new();

    internal Peer(Ship ship)
    {
        Network.StartClient("127.0.0.1", ship.Network.Port);
        Network.CustomMessagingManager.RegisterNamedMessageHandler(Channel, (_, reader) =>
        {
            reader.ReadValueSafe(out byte kind);
            if (kind != 1) return;
            reader.ReadValueSafe(out ulong owner);
            reader.ReadValueSafe(out bool _);
            reader.ReadValueSafe(out int suit);
            reader.ReadValueSafe(out ushort length);
            var bytes = new byte[length];
            reader.ReadBytes(ref bytes, length);
            Received.Add((owner, Encoding.UTF8.GetString(bytes), suit));
        });
        ship.Until(() => Network.IsConnectedClient);
    }

    internal ulong Id => Network.LocalClientId;

    /// <summary>Sends a state update to the host; length, when given, is written in place of the suit name's own.</summary>
    internal void Send(string character, int suit, string suitName = "", int? length = null) => Post(1, writer =>
    {
        writer.WriteValueSafe(Id);
        writer.WriteValueSafe(character != CharacterSelection.EmployeeId);
        writer.WriteValueSafe(suit);
        var texts = new[] { character, character, suitName };
        for (var i = 0; i < texts.Length; i++)
        {
            var bytes = Encoding.UTF8.GetBytes(texts[i]);
            writer.WriteValueSafe((ushort)(i == 2 ? length ?? bytes.Length : bytes.Length));
            writer.WriteBytesSafe(bytes);
        }
    });

    internal void RequestSnapshot() => Post(2);

    /// <summary>A message of the given kind to the host, as CharacterSync frames it.</summary>
    private void Post(byte kind, Action<FastBufferWriter> payload = null)
    {
        using var writer = new FastBufferWriter(256, Unity.Collections.Allocator.Temp, 2048);
        writer.WriteValueSafe(kind);
        payload?.Invoke(writer);
        Network.CustomMessagingManager.SendNamedMessage(Channel, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
    }

    public void Dispose()
    {
        Network.Shutdown();
        UnityEngine.Object.Destroy(Network.gameObject);
    }
}
