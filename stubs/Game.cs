/*
 * Stand-in for the game's own types that the plug-in uses (the player controller, the round, the
 * suit rack, the terminal, the HUD); the game is not rebuilt. Each method that the plug-in patches
 * is a real, non-inlined method doing its plain part, so Harmony patches it for real.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong actualClientId;
        public int currentSuitID;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isInHangarShipRoom;
        public bool isInsideFactory;
        public bool inTerminalMenu;
        public bool isTypingChat;
        public bool inSpecialMenu;
        public bool inSpecialInteractAnimation;
        public bool isGrabbingObjectAnimation;
        public bool inAnimationWithEnemy;
        public bool isClimbingLadder;
        public bool disableMoveInput;
        public bool isJumping;
        public bool isCrouching;
        public int interactions;
        public Vector2 moveInputVector;
        public Vector2 lookInput;
        private Vector3 walkForce;
        public QuickMenuManager quickMenuManager = new QuickMenuManager();
        public TextMeshProUGUI cursorTip;
        public Camera gameplayCamera;
        public Camera visorCamera;
        public Transform localVisor;
        public Transform headCostumeContainer;
        public Transform headCostumeContainerLocal;
        public Transform lowerTorsoCostumeContainer;
        public SkinnedMeshRenderer thisPlayerModel;
        public SkinnedMeshRenderer thisPlayerModelLOD1;
        public SkinnedMeshRenderer thisPlayerModelLOD2;
        public SkinnedMeshRenderer thisPlayerModelArms;

        /// <summary>The walking force from the last Update.</summary>
        public Vector3 WalkForce => walkForce;

        /// <summary>The owner's keys: Escape opens or closes the pause menu (not at the terminal), Space jumps, C crouches, E interacts.</summary>
        private void Awake()
        {
            Terminal.Bind("<Keyboard>/escape", context => { if (IsOwner && !inTerminalMenu) OpenMenu_performed(context); });
            Terminal.Bind("<Keyboard>/space", context => { if (IsOwner) Jump_performed(context); });
            Terminal.Bind("<Keyboard>/c", context => { if (IsOwner) Crouch_performed(context); });
            Terminal.Bind("<Keyboard>/e", context => { if (IsOwner) Interact_performed(context); });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (!IsOwner || !isPlayerControlled || isPlayerDead) return;
            walkForce = disableMoveInput ? Vector3.zero : new Vector3(moveInputVector.x, 0f, moveInputVector.y);
            PlayerLookInput();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PlayerLookInput() => transform.localRotation = transform.localRotation * Quaternion.Euler(0f, lookInput.x, 0f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true)
        {
            // Only flips the two flags and ignores both arguments. In the game, bodyVelocity
            // launches the dead body and spawnBody decides whether a body is left.
            if (!IsOwner || isPlayerDead || !isPlayerControlled) return;
            isPlayerDead = true;
            isPlayerControlled = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OpenMenu_performed(InputAction.CallbackContext context) => quickMenuManager.isMenuOpen = !quickMenuManager.isMenuOpen;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Jump_performed(InputAction.CallbackContext context) => isJumping = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Crouch_performed(InputAction.CallbackContext context) => isCrouching = !isCrouching;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Interact_performed(InputAction.CallbackContext context) => interactions++;
    }
}

public class QuickMenuManager
{
    public bool isMenuOpen;
}

public class UnlockableItem
{
    public string unlockableName = "";
    /// <summary>0 is a suit.</summary>
    public int unlockableType;
    public Material suitMaterial;
}

public class UnlockablesList
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; set; }
    public GameNetcodeStuff.PlayerControllerB localPlayerController;
    public GameNetcodeStuff.PlayerControllerB[] allPlayerScripts = new GameNetcodeStuff.PlayerControllerB[0];
    public UnlockablesList unlockablesList = new UnlockablesList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }

    /// <summary>Brings every dead player back, alive and in control, in the ship.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveDeadPlayers()
    {
        // Only resets the state flags. The game's revive also restores the players' health.
        foreach (var player in allPlayerScripts)
        {
            if (player == null || !player.isPlayerDead) continue;
            player.isPlayerDead = false;
            player.isPlayerControlled = true;
            player.isInHangarShipRoom = true;
            player.isInsideFactory = false;
        }
    }

    /// <summary>Puts the ship back as new: every player is back in the default suit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetShipFurniture()
    {
        foreach (var player in allPlayerScripts)
            if (player != null && player.isPlayerControlled) UnlockableSuit.SwitchSuitForPlayer(player, 0, false);
    }
}

public class UnlockableSuit : NetworkBehaviour
{
    public int suitID;
    public NetworkVariable<int> syncedSuitID = new NetworkVariable<int>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchSuitToThis(GameNetcodeStuff.PlayerControllerB playerWhoTriggered = null)
    {
        var player = playerWhoTriggered ?? GameNetworkManager.Instance?.localPlayerController;
        if (player != null) SwitchSuitForPlayer(player, suitID);
    }

    /// <summary>Puts the suit on the player: its id, and its material on the body.</summary>
    public static void SwitchSuitForPlayer(GameNetcodeStuff.PlayerControllerB player, int suitID, bool playAudio = true)
    {
        // Sets the id and only the main body's material, and ignores playAudio. In the game,
        // playAudio plays the suit-change sound.
        player.currentSuitID = suitID;
        var unlockables = StartOfRound.Instance?.unlockablesList?.unlockables;
        if (player.thisPlayerModel != null && unlockables != null && suitID >= 0 && suitID < unlockables.Count)
            player.thisPlayerModel.sharedMaterial = unlockables[suitID].suitMaterial;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; set; }
    public GameNetcodeStuff.PlayerControllerB localPlayerController;
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; set; }
    public GameObject visorCracksObject;
    public GameObject helmetGoop;
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText;
    public int buyItemIndex;
    public int buyRerouteToMoon;
    public int shipUnlockableID;
    public int buyVehicleIndex;
    public int creatureFileID;
    public int storyLogFileID;
}

public class Terminal : MonoBehaviour
{
    public TMP_InputField screenText;
    public bool terminalInUse;
    /// <summary>The length of the text typed since the last node was shown.</summary>
    public int textAdded;
    public TerminalNode currentNode;
    private GameNetcodeStuff.PlayerControllerB user;

    /// <summary>While in use, Enter submits the typed line and Escape leaves.</summary>
    private void Awake()
    {
        Bind("<Keyboard>/enter", _ => { if (terminalInUse) OnSubmit(); });
        Bind("<Keyboard>/escape", context => { if (terminalInUse) PressESC(context); });
    }

    internal static void Bind(string path, System.Action<InputAction.CallbackContext> handler)
    {
        var action = new InputAction(path, InputActionType.Button);
        action.AddBinding(path);
        action.performed += handler;
        action.Enable();
    }

    public void BeginUsingTerminal(GameNetcodeStuff.PlayerControllerB player)
    {
        user = player;
        terminalInUse = true;
        player.inTerminalMenu = player.inSpecialInteractAnimation = true;
        screenText.interactable = true;
        screenText.ActivateInputField();
    }

    /// <summary>Types text at the end of the screen, as the player's keyboard does.</summary>
    public void Type(string text)
    {
        screenText.text += text;
        textAdded += text.Length;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        // Returns the same no-action node whatever was typed. The game's terminal looks the typed
        // words up among its keywords.
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        node.displayText = "[There was no action supplied with the word.]\n\n";
        return node;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSubmit()
    {
        if (!terminalInUse || textAdded == 0) return;
        currentNode = ParsePlayerSentence();
        screenText.text = currentNode.clearPreviousText ? currentNode.displayText : screenText.text + "\n" + currentNode.displayText;
        textAdded = 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PressESC(InputAction.CallbackContext context) => QuitTerminal();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QuitTerminal(bool syncTerminalInUse = true)
    {
        if (!terminalInUse) return;
        terminalInUse = false;
        textAdded = 0;
        screenText.DeactivateInputField();
        if (user != null) user.inTerminalMenu = user.inSpecialInteractAnimation = false;
        user = null;
    }
}
