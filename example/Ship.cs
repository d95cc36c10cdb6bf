/*
 * The game's and BepInEx's part, so the plug-in can run here: a host or client network manager, a
 * ship with its suit rack, terminal and two player slots, and the plug-ins loaded as BepInEx loads
 * them (the add-on stand-ins and this plug-in). Frames are driven by the caller through Frames.
 */
using System;
using System.Linq;
using BepInEx;
using BBPlusStudent.LCIntegration;
using GameNetcodeStuff;
using ModelReplacement;
using MoreCompany.Cosmetics;
using RE4Leon;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace LethalCharacterSelect.Example;

public sealed class Ship
{
    public static readonly string[] Suits = { "Default", "Orange suit", "Green suit", LeonPlugin.SuitName };

    /// <param name="join">Connect as a client to address:port instead of hosting.</param>
    /// <param name="port">With a port the host listens for a second copy on address:port.</param>
    public Ship(string configPath, bool join = false, string address = "127.0.0.1", int? port = null)
    {
        Paths.ConfigPath = configPath;
        Keyboard.current = new Keyboard();
        EventSystem.current = new GameObject("EventSystem").AddComponent<EventSystem>();
        Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        Network.OnClientConnectedCallback += Connected;
        Network.OnClientDisconnectCallback += _ => Peer.isPlayerControlled = false;

        Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        StartOfRound.Instance = Round;
        foreach (var suit in Suits)
            Round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = suit, suitMaterial = new Material(null) { name = suit } });
        Round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Teleporter", unlockableType = 1 });
        Rack = Suits.Select((_, id) =>
        {
            var rackSuit = new GameObject("Suit " + id).AddComponent<UnlockableSuit>();
            rackSuit.suitID = rackSuit.syncedSuitID.Value = id;
            rackSuit.IsSpawned = true;
            return rackSuit;
        }).ToArray();
        Local = Player("Player", true);
        Peer = Player("Player (1)", false);
        Round.allPlayerScripts = new[] { Local, Peer };
        Round.localPlayerController = Local;
        GameNetworkManager.Instance = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        GameNetworkManager.Instance.localPlayerController = Local;
        HUDManager.Instance = new GameObject("HUDManager").AddComponent<HUDManager>();
        HUDManager.Instance.visorCracksObject = Part(HUDManager.Instance.transform, "Visor cracks").gameObject;
        HUDManager.Instance.helmetGoop = Part(HUDManager.Instance.transform, "Helmet goop").gameObject;
        Terminal = new GameObject("Terminal").AddComponent<Terminal>();
        Terminal.screenText = new GameObject("Screen text").AddComponent<TMP_InputField>();

        if (join) Network.StartClient(address, port ?? 7777);
        else Network.StartHost(address, port);
        // Plug-ins load in dependency order: the ones the selector reaches first, then the
        // selector, then the add-ons that register with it.
        Load<ModelReplacementAPI>();
        Plugin = Load<Plugin>();
        Load<StudentMode>();
        Load<LeonPlugin>();
    }

    public NetworkManager Network { get; }
    public StartOfRound Round { get; }
    public UnlockableSuit[] Rack { get; }
    public PlayerControllerB Local { get; }
    public PlayerControllerB Peer { get; }
    public Terminal Terminal { get; }
    public Plugin Plugin { get; }

    public void Frames(int count = 1)
    {
        for (var i = 0; i < count; i++) EngineLoop.Step();
    }

    /// <summary>Presses a key for one frame.</summary>
    public void Press(Key key)
    {
        Keyboard.current.Press(key);
        Frames();
    }

    /// <summary>Types a line into the terminal and submits it with Enter, as the game's terminal does.</summary>
    public string Submit(string line)
    {
        Terminal.Type(line);
        Press(Key.Enter);
        return Terminal.screenText.text.Trim();
    }

    /// <summary>The texts the overlay shows now: the menu's title and prompt, or the notice.</summary>
    public string[] Overlay() => UnityEngine.Object.FindObjectsOfType<TMP_Text>()
        .Where(text => text.text.Length > 0).Select(text => text.text).ToArray();

    public string Skin(string key) => Plugin.Config.Bind("Skins", key, "", "").Value;

    /// <summary>A MoreCompany cosmetic on the player's head.</summary>
    public CosmeticInstance Cosmetic(PlayerControllerB player, string name) =>
        (player.GetComponentsInChildren<CosmeticApplication>(true).FirstOrDefault()
         ?? Part(player.transform, "Cosmetics").gameObject.AddComponent<CosmeticApplication>()).SpawnCosmetic(name);

    private static T Load<T>() where T : BaseUnityPlugin => new GameObject(typeof(T).Name).AddComponent<T>();

    /// <summary>A second copy joined or this client got its id: the peer's slot is taken over.</summary>
    private void Connected(ulong id)
    {
        if (id == Network.LocalClientId && Network.IsServer) return;
        Local.actualClientId = Network.LocalClientId;
        Peer.actualClientId = Network.IsServer ? id : NetworkManager.ServerClientId;
        Peer.isPlayerControlled = Peer.isInHangarShipRoom = true;
    }

    private static PlayerControllerB Player(string name, bool local)
    {
        var player = new GameObject(name).AddComponent<PlayerControllerB>();
        player.IsOwner = player.isPlayerControlled = local;
        player.isInHangarShipRoom = true;
        player.actualClientId = local ? 0UL : 1UL;
        player.thisPlayerModel = Body(player, "ScavengerModel");
        player.thisPlayerModel.sharedMesh = new Mesh { vertexCount = 2000 };
        player.thisPlayerModel.sharedMaterial = StartOfRound.Instance.unlockablesList.unlockables[0].suitMaterial;
        player.thisPlayerModelLOD1 = Body(player, "LOD1");
        player.thisPlayerModelLOD2 = Body(player, "LOD2");
        player.thisPlayerModelArms = Body(player, "ScavengerModelArms");
        Part(player.transform, "LevelSticker");
        Part(player.transform, "BetaBadge");
        player.headCostumeContainer = new GameObject("HeadCostumeContainer").transform;
        player.headCostumeContainer.SetParent(player.transform, false);
        player.headCostumeContainerLocal = new GameObject("HeadCostumeContainerLocal").transform;
        player.headCostumeContainerLocal.SetParent(player.transform, false);
        player.lowerTorsoCostumeContainer = new GameObject("LowerTorsoCostumeContainer").transform;
        player.lowerTorsoCostumeContainer.SetParent(player.transform, false);
        Part(player.headCostumeContainer, "Hat");
        player.localVisor = Part(player.transform, "LocalVisor").transform;
        player.gameplayCamera = new GameObject("Gameplay camera").AddComponent<Camera>();
        player.gameplayCamera.transform.SetParent(player.transform, false);
        player.visorCamera = new GameObject("Visor camera").AddComponent<Camera>();
        player.visorCamera.transform.SetParent(player.transform, false);
        player.cursorTip = new GameObject("Cursor tip").AddComponent<TextMeshProUGUI>();
        player.cursorTip.font = new TMP_FontAsset();
        return player;
    }

    private static SkinnedMeshRenderer Body(PlayerControllerB player, string name)
    {
        var body = new GameObject(name).AddComponent<SkinnedMeshRenderer>();
        body.transform.SetParent(player.transform, false);
        return body;
    }

    private static MeshRenderer Part(Transform parent, string name)
    {
        var part = new GameObject(name).AddComponent<MeshRenderer>();
        part.transform.SetParent(parent, false);
        return part;
    }
}
