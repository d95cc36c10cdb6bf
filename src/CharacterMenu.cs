/*
 * Runs a character-selection menu for the local player, driven once per frame by Run and by hooks
 * for death, revive, ship reset and suit changes. Static entry points forward to one instance made
 * by Initialize. Each Tick syncs the network link, may start a respawn restore, routes the toggle
 * and menu keys, then publishes the local state, syncs all player models and draws the view. A
 * confirmed choice goes through BeginSelection into the pending tuple, and Complete persists it,
 * records it for respawn restoration and shows a notice. Terminal requests are deferred to a
 * coroutine on the terminal, guarded by terminalRequestPending.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace LethalCharacterSelect
{
    // Coordinates the keybind, the ship terminal, model changes, sync, and
    // respawn restoration.
    // One instance per plugin, because it owns Unity input actions and handlers.
    internal sealed class CharacterMenu
    {
        /// <summary>
        /// Input callbacks OR these bits into queuedKeys between frames, and Tick reads and clears
        /// them once. Several presses of one key before a tick therefore collapse into a single
        /// bit.
        /// </summary>
        [Flags]
        private enum MenuKey
        {
            None = 0,
            Toggle = 1 << 0,
            Up = 1 << 1,
            Down = 1 << 2,
            Confirm = 1 << 3,
            Close = 1 << 4
        }

        /// <summary>
        /// Set by Initialize; every static entry point returns early while it is null.
        /// </summary>
        private static CharacterMenu instance;

        internal static void Initialize(ConfigEntry<Key> key, ConfigFile config, ManualLogSource logger)
        {
            instance = new CharacterMenu(key, config, logger);
        }

        /// <summary>
        /// Uses the network manager's local controller first and falls back to StartOfRound's; the
        /// result is null when neither exists.
        /// </summary>
        internal static PlayerControllerB LocalPlayer =>
            GameNetworkManager.Instance?.localPlayerController ?? StartOfRound.Instance?.localPlayerController;

        /// <summary>
        /// True only on the frame in which Close ran with the menu open. SuppressesTerminalInput
        /// uses this to also report that frame.
        /// </summary>
        internal static bool ClosedThisFrame => instance?.closedFrame == Time.frameCount;

        internal static bool BlocksMotion(PlayerControllerB player)
        {
            return player == LocalPlayer && CharacterSelection.MenuOpen;
        }

        /// <summary>
        /// The vanilla employee model is hidden in three cases: the roster says the active
        /// character hides it, a change toward a non-employee category is pending, or the respawn
        /// restore reports it is suppressing while dead or restoring.
        /// </summary>
        internal static bool ShouldSuppressLocalEmployeeModel(PlayerControllerB player)
        {
            if (CharacterRoster.SuppressesEmployeeModel(player, CharacterSelection.Active(player))) return true;
            if (instance == null) return false;
            if (instance.pending.HasValue && instance.pending.Value.CategoryId != CharacterSelection.EmployeeId) return true;
            return instance.respawnRestore.SuppressesEmployeeWhileDeadOrRestoring;
        }

        /// <summary>
        /// Death hook: records the death for restoration, closes the menu and drops any in-progress
        /// change, then publishes state. Exceptions are logged and not rethrown into the game.
        /// </summary>
        internal static void OnLocalPlayerDied()
        {
            if (instance == null) return;
            try
            {
                var player = LocalPlayer;
                instance.respawnRestore.ObserveDead(player);
                instance.Close();
                instance.pending = null;
                if (player != null) instance.PublishLocalState(player);
            }
            catch (Exception error)
            {
                instance.log.LogError(error);
            }
        }

        internal static void OnReviveDeadPlayers()
        {
            if (instance == null) return;
            try
            {
                // Reconcile marking happens before the connection check, so it also runs when
                // offline.
                PlayerModelSync.MarkAllForReconcile();

                if (NetworkManager.Singleton?.IsListening != true
                    || StartOfRound.Instance == null) return;

                CharacterSync.Tick();
                var player = LocalPlayer;
                if (player != null && player.IsOwner && player.isPlayerControlled && !player.isPlayerDead)
                {
                    instance.respawnRestore.ObserveAlive(
                        player,
                        CharacterSelection.IsBlocked(),
                        instance.pending.HasValue,
                        Time.unscaledTime);
                    // Same gate as in Tick: a restore starts only with no change pending, a
                    // restore armed, the menu closed and no terminal coroutine waiting.
                    if (!instance.pending.HasValue
                        && instance.respawnRestore.PendingRestore
                        && !CharacterSelection.MenuOpen
                        && !instance.terminalRequestPending)
                    {
                        instance.TryAdvanceRespawn(player);
                    }

                    // Forced publish after a revive, as Complete does after a successful change.
                    instance.PublishLocalState(player, force: true);
                }
                PlayerModelSync.SyncAllPlayers();
            }
            catch (Exception error)
            {
                instance.log.LogError(error);
            }
        }

        /// <summary>
        /// The snapshot taken here is what AfterShipReset later arms, through LastSelected.
        /// </summary>
        internal static void BeforeShipReset()
        {
            if (instance == null) return;
            try
            {
                instance.respawnRestore.SnapshotBeforeReset(LocalPlayer);
            }
            catch (Exception error)
            {
                instance.log.LogError(error);
            }
        }

        /// <summary>
        /// Only arms the restore when a previous selection exists. The model change itself starts
        /// later, in Tick or OnReviveDeadPlayers, through TryAdvanceRespawn once the player is
        /// alive and owned.
        /// </summary>
        internal static void AfterShipReset()
        {
            if (instance == null) return;
            try
            {
                PlayerModelSync.MarkAllForReconcile();
                if (instance.respawnRestore.LastSelected != null)
                    instance.respawnRestore.ArmRestore(Time.unscaledTime);
            }
            catch (Exception error)
            {
                instance.log.LogError(error);
            }
        }

        internal static void OnLocalSuitChanged()
        {
            if (instance == null) return;
            try
            {
                var player = LocalPlayer;
                // Suit changes are only observed for an owned, controlled, living local player.
                if (player == null || !player.IsOwner || !player.isPlayerControlled || player.isPlayerDead) return;
                instance.respawnRestore.ObserveAlive(
                    player,
                    CharacterSelection.IsBlocked(),
                    instance.pending.HasValue,
                    Time.unscaledTime);
                instance.PublishLocalState(player);
                PlayerModelSync.SyncAllPlayers();
            }
            catch (Exception error)
            {
                instance.log.LogError(error);
            }
        }

        /// <summary>
        /// The frame guard turns a second call in the same frame into a no-op. If Tick throws, the
        /// menu closes, the pending change is dropped and a notice is shown. The frame stays
        /// recorded, so Tick is not retried until the next frame.
        /// </summary>
        internal static void Run()
        {
            if (instance == null || instance.frame == Time.frameCount) return;
            instance.frame = Time.frameCount;
            try { instance.Tick(); }
            catch (Exception error)
            {
                instance.log.LogError(error);
                instance.Close();
                instance.pending = null;
                instance.Notify("Character selection failed. See the BepInEx log.");
            }
        }

        private readonly ConfigEntry<Key> binding;
        /// <summary>
        /// Maps a category id to the config entry holding its last preference key. Only three
        /// categories have entries; for any other id BeginSelection stores a null entry and
        /// Complete persists nothing.
        /// </summary>
        private readonly Dictionary<string, ConfigEntry<string>> remembered;
        private readonly InputAction toggle;
        /// <summary>
        /// Actions created by Listen; they only queue keys while the menu is open.
        /// </summary>
        private readonly List<InputAction> menuActions = new List<InputAction>();
        private readonly CharacterMenuView view = new CharacterMenuView();
        private readonly RespawnRestore respawnRestore = new RespawnRestore();
        /// <summary>
        /// Written by input callbacks and consumed and cleared at the start of Tick.
        /// </summary>
        private MenuKey queuedKeys;
        private readonly ManualLogSource log;
        /// <summary>
        /// -1 means the category list is shown; otherwise it is the index in categories whose skins
        /// are in choices.
        /// </summary>
        private int category = -1;
        private CharacterChoice[] categories = Array.Empty<CharacterChoice>();
        /// <summary>
        /// The list currently on screen: the categories at the top level or one category's skins.
        /// selected is wrapped into its length on confirm.
        /// </summary>
        private CharacterChoice[] choices = Array.Empty<CharacterChoice>();
        private int frame = -1;
        private int closedFrame = -1;
        /// <summary>
        /// Holds (change, remembered entry or null, preference key, category id, isRespawn) while a
        /// CharacterChange is running. It is cleared by Complete, death, an error, a scene change,
        /// leaving player control, or a Targets mismatch.
        /// </summary>
        private (CharacterChange Change, ConfigEntry<string> Entry, string PreferenceKey, string CategoryId, bool IsRespawn)? pending;
        private string notice = "";
        private PlayerControllerB menuPlayer;
        private Terminal menuTerminal;
        /// <summary>
        /// Saved by Open before disabling the terminal input field, and written back by Close.
        /// </summary>
        private bool terminalInputWasInteractable;
        /// <summary>
        /// Moves freely past either end with up and down; it is only wrapped with
        /// CarouselIndex.Wrap when a choice is confirmed.
        /// </summary>
        private int selected;
        /// <summary>
        /// The player who has already been given the ten-second hint. It is cleared on rebinding
        /// and on scene change, so the hint can show again.
        /// </summary>
        private PlayerControllerB promptedPlayer;
        private float hintUntil;
        /// <summary>
        /// True while RunTerminalCommand is running. It blocks further terminal requests, opening
        /// the menu by key and starting a respawn restore.
        /// </summary>
        private bool terminalRequestPending;
        private float noticeUntil;

        private CharacterMenu(
            ConfigEntry<Key> key,
            ConfigFile config,
            ManualLogSource logger)
        {
            binding = key;
            log = logger;
            // Each entry is bound under the Skins section with an empty default, which means no
            // remembered skin.
            remembered = new Dictionary<string, ConfigEntry<string>>
            {
                [CharacterSelection.EmployeeId] = config.Bind("Skins", "Employee", "", "Last employee suit equipped through the selector."),
                [CharacterSelection.StudentId] = config.Bind("Skins", "Baldi", "", "Last student skin equipped through the selector."),
                [CharacterSelection.LeonId] = config.Bind("Skins", "Leon", "", "Last RE4 skin equipped through the selector.")
            };
            toggle = new InputAction("Open character select", InputActionType.Button);
            ConfigureToggle();
            // Every rebinding reruns ConfigureToggle, which disables the action before changing
            // its binding.
            binding.SettingChanged += (_, _) => ConfigureToggle();

            Listen("Previous character", MenuKey.Up, "<Keyboard>/leftArrow", "<Keyboard>/upArrow", "<Keyboard>/a", "<Keyboard>/w");
            Listen("Next character", MenuKey.Down, "<Keyboard>/rightArrow", "<Keyboard>/downArrow", "<Keyboard>/d", "<Keyboard>/s");
            Listen("Confirm character", MenuKey.Confirm, "<Keyboard>/enter", "<Keyboard>/numpadEnter", "<Keyboard>/e");
            Listen("Close character select", MenuKey.Close, "<Keyboard>/escape");
            SceneManager.activeSceneChanged += ResetForScene;
        }

        /// <summary>
        /// The first call adds a placeholder F6 binding and the performed handler; the
        /// bindings.Count check keeps later calls from adding duplicates. Binding 0 is then
        /// overridden with the configured key. With Key.None the action stays disabled and only the
        /// terminal command opens the menu.
        /// </summary>
        private void ConfigureToggle()
        {
            toggle.Disable();
            promptedPlayer = null;
            if (toggle.bindings.Count == 0)
            {
                toggle.AddBinding("<Keyboard>/f6");
                toggle.performed += _ => queuedKeys |= MenuKey.Toggle;
            }
            if (binding.Value == Key.None) return;
            // Prefers the keyboard's control name. Without a keyboard it falls back to the enum
            // name lowercased, so Key.F7 becomes "<Keyboard>/f7".
            string key = Keyboard.current?[binding.Value]?.name ?? binding.Value.ToString().ToLowerInvariant();
            toggle.ApplyBindingOverride(0, "<Keyboard>/" + key);
            toggle.Enable();
        }

        private void Listen(string name, MenuKey key, params string[] paths)
        {
            InputAction action = new InputAction(name, InputActionType.Button);
            foreach (string path in paths) action.AddBinding(path);
            // Keys pressed while the menu is closed are ignored, so WASD movement queues no
            // navigation.
            action.performed += _ => { if (CharacterSelection.MenuOpen) queuedKeys |= key; };
            action.Enable();
            menuActions.Add(action);
        }

        private void Tick()
        {
            // Without a listening network manager and a StartOfRound, sync is detached and restore
            // state is reset on every frame.
            bool connected = NetworkManager.Singleton?.IsListening == true
                && StartOfRound.Instance != null;
            if (connected) CharacterSync.Tick();
            else
            {
                CharacterSync.Detach();
                respawnRestore.Reset();
            }
            var player = LocalPlayer;
            var keyboard = Keyboard.current;
            MenuKey queued = queuedKeys;
            queuedKeys = MenuKey.None;
            // A press can arrive through the queued Toggle bit and through direct polling in the
            // same frame. Both are ORed into one request, so it counts once.
            bool requested = (queued & MenuKey.Toggle) != 0
                || (keyboard != null
                    && binding.Value != Key.None
                    && keyboard[binding.Value].wasPressedThisFrame);

            // Synchronize every connected owner before an early return: sitting in
            // the ship must not freeze every other client's last model snapshot.

            if (player == null || !player.IsOwner || !player.isPlayerControlled || player.isPlayerDead || !connected)
            {
                // A dead owner still records the death and publishes state, so the restore target
                // stays shared while dead.
                if (connected && player != null && player.IsOwner && player.isPlayerDead)
                {
                    respawnRestore.ObserveDead(player);
                    PublishLocalState(player);
                }
                Close();
                pending = null;
                if (connected) PlayerModelSync.SyncAllPlayers();
                if (requested) Notify("Open an LC save and take control of your player to switch characters.");
                Render();
                return;
            }

            // A pending change whose Targets check fails for the current player is discarded
            // before anything advances it.
            if (pending.HasValue && !pending.Value.Change.Targets(player))
                pending = null;

            // A long respawn/task/turret sequence must not wait for the local
            // player to press a direction key.
            respawnRestore.ObserveAlive(
                player,
                CharacterSelection.IsBlocked(),
                pending.HasValue,
                Time.unscaledTime);
            if (!pending.HasValue
                && respawnRestore.PendingRestore
                && !CharacterSelection.MenuOpen
                && !terminalRequestPending)
            {
                TryAdvanceRespawn(player);
            }

            // Outside the ship the menu cannot stay open, but a pending change still advances. The
            // Advance flag is true only for respawn restores of categories other than
            // "lc.employee" and "re4.leon". For example, restoring "bbplus.student" passes true,
            // restoring "re4.leon" passes false, and a manual switch passes false.
            if (!CharacterRoster.InShip(player))
            {
                Close();
                if (pending is { } restoringInShip)
                {
                    bool canEnter = restoringInShip.IsRespawn
                        && restoringInShip.CategoryId != CharacterSelection.EmployeeId
                        && restoringInShip.CategoryId != CharacterSelection.LeonId;
                    Complete(restoringInShip.Change.Advance(Time.unscaledTime, canEnter));
                }
                if (requested) Notify("Return to the ship to open character select.");
                PublishLocalState(player);
                PlayerModelSync.SyncAllPlayers();
                Render();
                return;
            }

            // A menu opened from a terminal closes once that terminal is no longer in use or the
            // player has left it.
            if (menuTerminal != null && (!menuTerminal.terminalInUse || !player.inTerminalMenu)) Close();

            // Direct use of the optional external key does not pass through the
            // command handler; keep a visible in-ship explanation.
            string blocked = BlockedReason(player, allowTerminal: true);
            // The hint is armed once per player, on the first unblocked frame with the menu
            // closed.
            if (blocked == null && !CharacterSelection.MenuOpen
                && promptedPlayer != player)
            {
                promptedPlayer = player;
                hintUntil = Time.unscaledTime + 10f;
            }

            // Branches are checked in priority order. A toggle closes an open menu, a block closes
            // the menu, a pending change is advanced, a toggle opens the menu, menu keys are read,
            // and a menu owned by another player is closed.
            if (requested && CharacterSelection.MenuOpen) Close();
            else if (blocked != null)
            {
                Close();
                if (requested) Notify(blocked);
            }
            else if (pending is { } finishing)
                Complete(finishing.Change.Advance(Time.unscaledTime, true));
            else if (requested && !terminalRequestPending)
            {
                // When opened by key while at a terminal, the in-use terminal is found so Open can
                // take over its input field.
                Terminal activeTerminal = player.inTerminalMenu
                    ? Array.Find(UnityEngine.Object.FindObjectsOfType<Terminal>(), candidate => candidate.terminalInUse)
                    : null;
                if (player.inTerminalMenu && activeTerminal == null)
                    Notify("The terminal is unavailable.");
                else
                    Open(player, activeTerminal);
            }
            else if (CharacterSelection.MenuOpen && menuPlayer == player)
                ReadMenuKeys(player, keyboard, queued);
            else if (CharacterSelection.MenuOpen && menuPlayer != player)
                Close();
            // Runs on every in-ship frame, whichever branch above was taken.
            PublishLocalState(player);
            PlayerModelSync.SyncAllPlayers();
            Render();
        }

        /// <summary>
        /// BlockedReason is called without allowTerminal, so sitting at the terminal counts as
        /// blocked for a restore. Start begins a respawn selection and Failed logs a warning. Any
        /// other outcome does nothing this frame and leaves the restore for a later call.
        /// </summary>
        private void TryAdvanceRespawn(PlayerControllerB player)
        {
            RestoreDecision outcome = respawnRestore.EvaluateRestore(
                player,
                BlockedReason(player) != null,
                Time.unscaledTime,
                out CharacterChoice choice,
                out string categoryId,
                out string failureReason);

            if (outcome == RestoreDecision.Start && choice != null)
            {
                BeginSelection(player, choice, categoryId, isRespawn: true);
                return;
            }

            if (outcome == RestoreDecision.Failed && failureReason != null)
                log.LogWarning("Could not restore previous character on respawn: " + failureReason);
        }

        /// <summary>
        /// A pending non-employee change is published with its own preference key and category.
        /// Failing that, a restore that suppresses the employee model is published with its
        /// LastSelected target. A pending employee change therefore falls through to the later
        /// cases.
        /// </summary>
        private void PublishLocalState(PlayerControllerB player, bool force = false)
        {
            var active = CharacterSelection.Active(player);
            SyncedCharacterState state;
            if (pending is { CategoryId: not CharacterSelection.EmployeeId } pendingChoice)
                state = SyncedCharacterState.Capture(
                    player,
                    active,
                    true,
                    pendingChoice.PreferenceKey,
                    pendingChoice.CategoryId);
            else if (respawnRestore.SuppressesEmployeeWhileDeadOrRestoring
                && respawnRestore.LastSelected is { } restoreTarget)
                state = SyncedCharacterState.Capture(
                    player,
                    active,
                    true,
                    restoreTarget.PreferenceKey,
                    restoreTarget.CategoryId);
            else state = SyncedCharacterState.Capture(player, active, false, null, null);
            CharacterSync.PublishLocal(state, force);
        }

        /// <summary>
        /// Close in a skin list goes back to the categories with that category highlighted. Close
        /// at the top level, or when there is only one category, shuts the menu. Keys count through
        /// queued bits or direct polling, and up and down in the same frame cancel out.
        /// </summary>
        private void ReadMenuKeys(PlayerControllerB player, Keyboard keyboard, MenuKey queued)
        {
            if ((queued & MenuKey.Close) != 0 || keyboard?.escapeKey.wasPressedThisFrame == true)
            {
                if (category < 0 || categories.Length == 1) Close();
                else ShowCategories(category);
                return;
            }
            bool up = (queued & MenuKey.Up) != 0 || (keyboard != null
                && (keyboard.leftArrowKey.wasPressedThisFrame || keyboard.upArrowKey.wasPressedThisFrame
                    || keyboard.aKey.wasPressedThisFrame || keyboard.wKey.wasPressedThisFrame));
            bool down = (queued & MenuKey.Down) != 0 || (keyboard != null
                && (keyboard.rightArrowKey.wasPressedThisFrame || keyboard.downArrowKey.wasPressedThisFrame
                    || keyboard.dKey.wasPressedThisFrame || keyboard.sKey.wasPressedThisFrame));
            if (up) selected--;
            if (down) selected++;
            // Movement is applied before this check, so navigation without confirm only shifts
            // selected.
            if ((queued & MenuKey.Confirm) == 0 && keyboard?.enterKey.wasPressedThisFrame != true
                && keyboard?.numpadEnterKey.wasPressedThisFrame != true && keyboard?.eKey.wasPressedThisFrame != true)
                return;
            int index = CarouselIndex.Wrap(selected, choices.Length);
            var active = CharacterSelection.Active(player);
            // Confirming at the top level opens that category's skins instead of selecting
            // anything.
            if (category < 0)
            {
                ShowSkins(player, index);
                return;
            }
            var choice = choices[index];
            string categoryId = categories[category].Id;
            // From a terminal the menu closes without refocusing the field, and the selection is
            // deferred to the coroutine. The pending flag is set first so Tick cannot reopen the
            // menu meanwhile.
            if (menuTerminal != null)
            {
                Terminal owner = menuTerminal;
                Close(restoreTerminalFocus: false);
                terminalRequestPending = true;
                owner.StartCoroutine(RunTerminalCommand(
                    owner,
                    player,
                    choice,
                    categoryId));
                return;
            }

            // An unavailable choice leaves the menu open and changes nothing.
            if (CharacterChange.Unavailable(player, active, choice.Provider) != null) return;
            BeginSelection(player, choice, categoryId);
        }

        private void ShowCategories(int position)
        {
            category = -1;
            selected = position;
            choices = categories;
        }

        /// <summary>
        /// A category with no skins leaves the view unchanged. Otherwise the cursor starts at the
        /// skin PreferredSkin picks from the remembered preference, or from "" when the category
        /// has no config entry.
        /// </summary>
        private void ShowSkins(PlayerControllerB player, int position)
        {
            string categoryId = categories[position].Id;
            var options = CharacterRoster.Skins(categoryId);
            if (options.Length == 0) return;
            category = position;
            choices = options;
            string preference = remembered.TryGetValue(categoryId, out var entry) ? entry.Value : "";
            selected = CharacterRoster.PreferredSkin(options, player, preference);
        }

        /// <summary>
        /// A manual choice cancels any armed respawn restore, while a restore keeps it. An
        /// unavailable choice is logged for respawns and shown as a notice otherwise. pending is
        /// set before Start, so Complete can read it; a null result leaves it in place for Tick to
        /// advance on later frames.
        /// </summary>
        private void BeginSelection(
            PlayerControllerB player,
            CharacterChoice choice,
            string categoryId,
            bool isRespawn = false)
        {
            if (!isRespawn) respawnRestore.CancelPending();
            var active = CharacterSelection.Active(player);
            if (CharacterChange.Unavailable(player, active, choice.Provider) is { } unavailableReason)
            {
                if (isRespawn) log.LogWarning($"Could not restore {choice.Name} on respawn: {unavailableReason}");
                else Notify(unavailableReason);
                return;
            }
            remembered.TryGetValue(categoryId, out var rememberedEntry);
            var change = new CharacterChange(
                player,
                active,
                choice.Provider,
                choice.Name,
                PlayerModelSync.EnsureVanillaBodyBaseline);
            pending = (change, rememberedEntry, choice.PreferenceKey, categoryId, isRespawn);
            Close();

            // EnforceLate is skipped only for the employee category.
            if (categoryId != CharacterSelection.EmployeeId)
                PlayerModelSync.EnforceLate(player);
            // Published after pending is set, so other clients receive the target rather than the
            // old character.
            PublishLocalState(player);
            Complete(change.Start(Time.unscaledTime));
        }

        /// <summary>
        /// Returns the text shown by the terminal. The bare word "character" opens the menu; any
        /// other name is resolved by TryFind, using remembered preferences, and its rejection text
        /// is returned on failure. The actual work runs one frame later in RunTerminalCommand.
        /// </summary>
        internal static string RequestTerminal(Terminal terminal, string name)
        {
            var player = LocalPlayer;
            if (instance == null || player is null || !player.IsOwner || !player.isPlayerControlled
                || player.isPlayerDead || NetworkManager.Singleton?.IsListening != true
                || !player.inTerminalMenu || !CharacterRoster.InShip(player))
                return "Character selection is available inside the ship.";
            if (instance.pending.HasValue || instance.terminalRequestPending)
                return "A character change is already in progress.";
            string blocked = BlockedReason(player, allowTerminal: true);
            if (blocked != null) return blocked;

            CharacterChoice direct = null;
            string directId = "";
            if (!name.Equals("character", StringComparison.OrdinalIgnoreCase))
            {
                if (!CharacterRoster.TryFind(
                    name,
                    player,
                    id => instance.remembered.TryGetValue(id, out var entry) ? entry.Value : "",
                    out direct,
                    out directId,
                    out string rejection))
                    return rejection;
            }

            instance.terminalRequestPending = true;
            terminal.StartCoroutine(instance.RunTerminalCommand(terminal, player, direct, directId));
            return direct != null ? "Selecting " + direct.Name + "..." : "Opening character select...";
        }

        /// <summary>
        /// The finally block clears terminalRequestPending on every exit: normal end, yield break
        /// or exception. A direct choice quits the terminal, waits one more frame and rechecks the
        /// player. It then applies the full BlockedReason without the terminal allowance before
        /// calling BeginSelection.
        /// </summary>
        private IEnumerator RunTerminalCommand(
            Terminal terminal,
            PlayerControllerB player,
            CharacterChoice choice,
            string categoryId)
        {
            try
            {
                // Give the invalid-word processor a clean frame to leave the
                // terminal prompt state before requesting a menu transition.
                yield return null;

                // Every retained reference may have been unloaded or replaced.
                if (terminal == null || !terminal.terminalInUse || player == null
                    || player != LocalPlayer || !player.inTerminalMenu || !CharacterRoster.InShip(player)) yield break;

                if (choice == null)
                {
                    string blocked = BlockedReason(player, allowTerminal: true);
                    if (blocked != null) { Notify(blocked); yield break; }
                    Open(player, terminal);
                }
                else
                {
                    terminal.QuitTerminal(true);
                    yield return null;
                    if (player == null || player != LocalPlayer || player.isPlayerDead || !CharacterRoster.InShip(player))
                        yield break;
                    var blocked = BlockedReason(player);
                    if (blocked != null) { Notify(blocked); yield break; }
                    BeginSelection(player, choice, categoryId);
                }
            }
            finally
            {
                terminalRequestPending = false;
            }
        }

        /// <summary>
        /// Returns the first matching message, or null when nothing blocks. allowTerminal lets both
        /// being in the terminal menu and the terminal's own special-interact animation pass.
        /// </summary>
        private static string BlockedReason(PlayerControllerB player, bool allowTerminal = false)
        {
            if (CharacterSelection.IsBlocked()) return "Close the current mod menu or return to LC to select a character.";
            if ((!allowTerminal && player.inTerminalMenu) || player.isTypingChat || player.inSpecialMenu
                || player.quickMenuManager?.isMenuOpen == true)
                return "Close the terminal, chat, or game menu to select a character.";
            if (player.isGrabbingObjectAnimation
                || (player.inSpecialInteractAnimation && (!allowTerminal || !player.inTerminalMenu))
                || player.inAnimationWithEnemy || player.isClimbingLadder)
                return "Finish the current interaction to select a character.";
            return null;
        }

        /// <summary>
        /// The terminal's input field is made non-interactive, deactivated and deselected, so typed
        /// menu keys do not reach it. One category goes straight to its skins. Otherwise the active
        /// character's category is highlighted, and index 0 is used when FindIndex returns -1.
        /// </summary>
        private void Open(PlayerControllerB player, Terminal terminal = null)
        {
            menuPlayer = player;
            menuTerminal = terminal;
            if (terminal != null && terminal.screenText != null)
            {
                var field = terminal.screenText;
                terminalInputWasInteractable = field.interactable;
                field.interactable = false;
                field.DeactivateInputField(clearSelection: false);
                if (EventSystem.current != null
                    && EventSystem.current.currentSelectedGameObject == field.gameObject)
                    EventSystem.current.SetSelectedGameObject(null);
            }

            categories = CharacterRoster.Characters();
            if (categories.Length == 1) ShowSkins(player, 0);
            else
            {
                string active = CharacterRoster.CategoryId(CharacterSelection.Active(player));
                ShowCategories(Math.Max(0, Array.FindIndex(categories, choice => choice.Id == active)));
            }
            CharacterSelection.MenuOpen = true;
        }

        /// <summary>
        /// Also true on the frame the menu closed, via ClosedThisFrame.
        /// </summary>
        internal static bool SuppressesTerminalInput(Terminal terminal)
        {
            return (CharacterSelection.MenuOpen
                && instance?.menuTerminal == terminal) || ClosedThisFrame;
        }

        /// <summary>
        /// closedFrame is only stamped when the menu was actually open. The field's saved
        /// interactable state is restored, and it is refocused only when requested and the local
        /// player is still using that terminal. With the menu closed and no terminal, it only
        /// clears fields.
        /// </summary>
        private void Close(bool restoreTerminalFocus = true)
        {
            if (CharacterSelection.MenuOpen)
                closedFrame = Time.frameCount;

            var terminal = menuTerminal;
            menuTerminal = null;
            menuPlayer = null;
            CharacterSelection.MenuOpen = false;
            if (terminal == null || terminal.screenText == null) return;

            var field = terminal.screenText;
            field.interactable = terminalInputWasInteractable;
            if (restoreTerminalFocus && field.interactable && terminal.terminalInUse
                && LocalPlayer?.inTerminalMenu == true)
            {
                field.Select();
                field.ActivateInputField();
            }
        }

        /// <summary>
        /// Clears transient menu and notice state on every scene change. Sync and restore state are
        /// only reset when the network is not connected.
        /// </summary>
        private void ResetForScene(Scene previous, Scene next)
        {
            Close();
            pending = null;
            noticeUntil = 0f;
            promptedPlayer = null;
            hintUntil = 0f;
            terminalRequestPending = false;
            queuedKeys = MenuKey.None;
            view.Hide();
            if (NetworkManager.Singleton?.IsListening != true
                || StartOfRound.Instance == null)
            {
                CharacterSync.Detach();
                respawnRestore.Reset();
            }
        }

        /// <summary>
        /// A null result means the change is still running and is ignored. An empty string means
        /// success; any other text is a failure message.
        /// </summary>
        private void Complete(string result)
        {
            if (result == null || !pending.HasValue) return;

            var (change, entry, preferenceKey, categoryId, isRespawn) = pending.Value;
            pending = null;
            if (result.Length == 0)
            {
                // Keep restoration isolated from the persistent preferred suit.
                if (!isRespawn && entry != null)
                    entry.Value = preferenceKey;
                respawnRestore.RecordSelection(categoryId, preferenceKey);
                if (LocalPlayer is { } localPlayer)
                {
                    PublishLocalState(localPlayer, force: true);
                    PlayerModelSync.SyncAllPlayers();
                }
                Notify(isRespawn ? "Respawned as " + change.TargetName : change.TargetName + " active");
            }
            else if (isRespawn)
                log.LogWarning($"Could not restore {change.TargetName} on respawn: {result}");
            else
                Notify(result);
        }

        /// <summary>
        /// Notices stay visible for four seconds of unscaled time and are also logged.
        /// </summary>
        private void Notify(string text)
        {
            notice = text;
            noticeUntil = Time.unscaledTime + 4f;
            log.LogInfo(text);
        }

        /// <summary>
        /// Priority order: the open menu, then a progress notice, then the timed notice, then the
        /// hint, otherwise hidden. The progress notice always shows for respawn restores, but only
        /// in the ship for manual switches.
        /// </summary>
        private void Render()
        {
            if (CharacterSelection.MenuOpen && menuPlayer != null)
            {
                view.ShowMenu(menuPlayer, choices, selected, category, menuTerminal == null);
            }
            else if (pending is { } running && LocalPlayer is { } localPlayer
                && (running.IsRespawn || CharacterRoster.InShip(localPlayer)))
            {
                view.ShowNotice(running.IsRespawn
                    ? "Restoring " + running.Change.TargetName + "…"
                    : "Switching to " + running.Change.TargetName + "…");
            }
            else if (Time.unscaledTime < noticeUntil) view.ShowNotice(notice);
            else if (Time.unscaledTime < hintUntil && LocalPlayer is { } hintPlayer
                && hintPlayer.isPlayerControlled && !hintPlayer.isPlayerDead && CharacterRoster.InShip(hintPlayer)
                && BlockedReason(hintPlayer) == null)
            {
                // With no key bound, the prompt only mentions the terminal command.
                string prompt = binding.Value == Key.None
                    ? "Type 'Select Character' into the terminal to select your character"
                    : "Press [" + toggle.GetBindingDisplayString()
                      + "] while in the ship or type 'Select Character' into the terminal to select your character";
                view.ShowNotice(prompt);
            }
            else view.Hide();
        }
    }
}
