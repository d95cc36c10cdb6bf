/*
 * Keeps each player's standard employee body, badges, cosmetic renderers and any
 * ModelReplacementAPI body hidden while a custom character is shown for that player, and puts them
 * back when it is not. Install reaches optional add-ons once through reflection and patches
 * ModelReplacementAPI methods with Harmony prefixes that skip the original call when suppression
 * applies. SyncAllPlayers walks every player script each pass, applies remote employee suit
 * choices from CharacterSync, then calls EnforcePlayer, which hides, restores or heals renderers
 * as ShouldSuppressEmployeeModel decides. Per-player state lives in the Tracked dictionary. It
 * records each hidden renderer's original forceRenderingOff value so RestoreExtras can put it
 * back, and ForgetClient, Reset and pruning drop that state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace LethalCharacterSelect
{
    internal static class PlayerModelSync
    {
        /// <summary>
        /// Per-player bookkeeping keyed by the player script. GetTracked creates entries on first
        /// sight, and ForgetClient, Reset or PruneDestroyedPlayers removes them.
        /// </summary>
        private static readonly Dictionary<PlayerControllerB, TrackedPlayer> Tracked = new Dictionary<PlayerControllerB, TrackedPlayer>();
        /// <summary>
        /// Shared buffer for GetComponentsInChildren results. Each user clears it first, so no
        /// caller may iterate it while calling another method that fills it, such as TrackHierarchy
        /// or RestoreVisorRenderers.
        /// </summary>
        private static readonly List<Renderer> ScratchRenderers = new List<Renderer>();
        /// <summary>
        /// Keys of warnings already logged. WarnOnce logs each key at most once, and nothing here
        /// clears the set, so a repeated failure stays silent after its first report.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Set on the first Install call so later calls return without patching the same methods
        /// twice.
        /// </summary>
        private static bool compatInitialized;

        /// <summary>
        /// Reflection handles into optional add-ons, filled by the Install helpers; a null handle
        /// makes the code that needs it skip that add-on. bodyReplacementBaseType gates the
        /// ModelReplacementAPI paths, and the init failure handler nulls it to switch that support
        /// off.
        /// </summary>
        private static Type bodyReplacementBaseType;
        private static MethodInfo removeModelReplacementMethod;
        private static FieldInfo vsmControllerField;
        private static FieldInfo vsmNameTagField;
        private static FieldInfo vsmNameTag2Field;
        private static FieldInfo vsmHelmetField;
        private static FieldInfo brbIsActiveField;
        private static FieldInfo brbModelField;
        private static FieldInfo brbViewModelField;
        private static FieldInfo brbShadowModelField;
        private static Type cosmeticApplicationType;
        private static FieldInfo spawnedCosmeticsField;
        private static MethodInfo studentIsStudentMethod;

        /// <summary>
        /// Per-player state carried between passes: previous flags for edge detection, sync and
        /// heal counters, the scan throttle, the visor camera's first recorded state, and the
        /// renderers this code has hidden.
        /// </summary>
        private sealed class TrackedPlayer
        {
            /// <summary>
            /// WasSuppressed is the result of the previous EnforcePlayer call, used to detect a
            /// switch into or out of suppression. EverSuppressed stays true once set and enables
            /// the later body heal check.
            /// </summary>
            internal bool WasSuppressed;
            internal bool EverSuppressed;
            internal bool WasControlled;
            internal bool WasDead;
            /// <summary>
            /// Revision of the CharacterSync state last acted on; zero after creation or after
            /// MarkAllForReconcile.
            /// </summary>
            internal int LastAppliedSyncRevision;
            /// <summary>
            /// Remaining EnforcePlayer calls that still force the vanilla body back on after
            /// suppression ends.
            /// </summary>
            internal int HealFramesRemaining;
            /// <summary>
            /// Unscaled time before which a suppressed player's renderers are not rescanned.
            /// </summary>
            internal float NextScanAt;
            /// <summary>
            /// Whether the local visor camera's enabled state has been recorded; it is recorded
            /// once per entry and never refreshed.
            /// </summary>
            internal bool VisorCameraTracked;
            internal bool VisorCameraWasEnabled;
            /// <summary>
            /// Badges are located by object name once per entry. The list is kept across restores,
            /// so a later suppression reuses it.
            /// </summary>
            internal bool BadgesScanned;
            /// <summary>
            /// Maps each renderer to its forceRenderingOff value from before it was first hidden.
            /// RestoreExtras writes these values back and empties the map.
            /// </summary>
            internal readonly Dictionary<Renderer, bool> HiddenExtras = new Dictionary<Renderer, bool>();
            internal readonly List<Renderer> Badges = new List<Renderer>();
        }

        /// <summary>
        /// Wires up the optional add-on support once. Each helper catches its own exceptions, so a
        /// failure in one leaves the others working.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            if (compatInitialized)
            {
                return;
            }

            compatInitialized = true;
            InstallModelReplacementCompat(harmony);
            InstallMoreCompanyCompat();
            InstallStudentCompat();
        }

        /// <summary>
        /// Looks up ModelReplacementAPI types by name. Where present, it patches the body
        /// management, set and reset methods and ViewStateManager.UpdatePlayer with prefixes. Each
        /// patch is applied only if its target was found, so a partial match still installs what it
        /// can.
        /// </summary>
        private static void InstallModelReplacementCompat(Harmony harmony)
        {
            try
            {
                var apiType = AccessTools.TypeByName("ModelReplacement.ModelReplacementAPI");
                bodyReplacementBaseType = AccessTools.TypeByName("ModelReplacement.BodyReplacementBase");
                // Without both types the add-on is treated as absent, and the replacement field
                // handles stay null.
                if (apiType == null || bodyReplacementBaseType == null)
                {
                    return;
                }

                removeModelReplacementMethod = AccessTools.Method(apiType, "RemovePlayerModelReplacement", new[] { typeof(PlayerControllerB) });
                brbIsActiveField = AccessTools.Field(bodyReplacementBaseType, "IsActive");
                brbModelField = AccessTools.Field(bodyReplacementBaseType, "replacementModel");
                brbViewModelField = AccessTools.Field(bodyReplacementBaseType, "replacementViewModel");
                brbShadowModelField = AccessTools.Field(bodyReplacementBaseType, "replacementModelShadow");

                // The nested patch class is named with a plus sign, the runtime form of a nested
                // type name.
                var playerPatchType = AccessTools.TypeByName("ModelReplacement.ModelReplacementAPI+PlayerControllerBPatch");
                var manage = playerPatchType != null ? AccessTools.Method(playerPatchType, "ManageBodyReplacements", new[] { typeof(PlayerControllerB) }) : null;
                if (manage != null)
                {
                    harmony.Patch(manage, prefix: new HarmonyMethod(typeof(PlayerModelSync), nameof(SuppressModelReplacementPrefix)));
                }

                var setModel = AccessTools.Method(apiType, "SetPlayerModelReplacement", new[] { typeof(PlayerControllerB), typeof(Type) });
                if (setModel != null)
                {
                    harmony.Patch(setModel, prefix: new HarmonyMethod(typeof(PlayerModelSync), nameof(SuppressModelReplacementPrefix)));
                }

                var resetModel = AccessTools.Method(apiType, "ResetPlayerModelReplacement", new[] { typeof(PlayerControllerB) });
                if (resetModel != null)
                {
                    harmony.Patch(resetModel, prefix: new HarmonyMethod(typeof(PlayerModelSync), nameof(SuppressModelReplacementPrefix)));
                }

                var viewStateManagerType = AccessTools.TypeByName("ModelReplacement.ViewStateManager");
                var managerBaseType = AccessTools.TypeByName("ModelReplacement.Monobehaviors.ManagerBase");
                var updatePlayer = viewStateManagerType != null ? AccessTools.Method(viewStateManagerType, "UpdatePlayer", Type.EmptyTypes) : null;
                // All three must resolve before the field handles are read. The prefix is patched
                // only when the controller field exists, because without it the prefix cannot tell
                // whose view it is handling.
                if (viewStateManagerType != null && managerBaseType != null && updatePlayer != null)
                {
                    vsmControllerField = AccessTools.Field(managerBaseType, "controller");
                    vsmNameTagField = AccessTools.Field(viewStateManagerType, "nameTagObj");
                    vsmNameTag2Field = AccessTools.Field(viewStateManagerType, "nameTagObj2");
                    vsmHelmetField = AccessTools.Field(viewStateManagerType, "helmet");
                    if (vsmControllerField != null)
                    {
                        harmony.Patch(updatePlayer, prefix: new HarmonyMethod(typeof(PlayerModelSync), nameof(SuppressViewStateUpdatePlayerPrefix)));
                    }
                }

                Plugin.Log.LogInfo("ModelReplacementAPI compatibility enabled for multiplayer character models.");
            }
            catch (Exception exception)
            {
                // Clearing the base type turns off HasActiveModelReplacement and
                // RemoveModelReplacementImmediate, and lets HealVanillaEmployeeBody set shadow
                // modes itself.
                WarnOnce("mrapi.init", "ModelReplacementAPI compatibility unavailable: " + exception.Message);
                bodyReplacementBaseType = null;
            }
        }

        /// <summary>
        /// Finds the MoreCompany cosmetic component type and its spawnedCosmetics field. Both must
        /// be found for CollectMoreCompanyCosmetics to run.
        /// </summary>
        private static void InstallMoreCompanyCompat()
        {
            try
            {
                cosmeticApplicationType = AccessTools.TypeByName("MoreCompany.Cosmetics.CosmeticApplication");
                if (cosmeticApplicationType != null)
                {
                    spawnedCosmeticsField = AccessTools.Field(cosmeticApplicationType, "spawnedCosmetics");
                }
            }
            catch (Exception exception)
            {
                WarnOnce("morecompany.init", "MoreCompany cosmetic compatibility unavailable: " + exception.Message);
                cosmeticApplicationType = null;
                spawnedCosmeticsField = null;
            }
        }

        /// <summary>
        /// Tries three StudentMode type names in order and keeps the first one found. Its
        /// IsStudent(PlayerControllerB) method feeds IsRemoteStudentActive, which falls back to a
        /// child object lookup when no method is found.
        /// </summary>
        private static void InstallStudentCompat()
        {
            try
            {
                var studentType =
                    AccessTools.TypeByName("BBPlusStudent.LCIntegration.StudentMode") ??
                    AccessTools.TypeByName("LethalBaldiMountCodex.LCIntegration.StudentMode") ??
                    AccessTools.TypeByName("LethalBaldiMount.LCIntegration.StudentMode");
                if (studentType != null)
                {
                    studentIsStudentMethod = AccessTools.Method(studentType, "IsStudent", new[] { typeof(PlayerControllerB) });
                }
            }
            catch (Exception exception)
            {
                WarnOnce("student.init", "BB+ Student detection fallback enabled: " + exception.Message);
                studentIsStudentMethod = null;
            }
        }

        /// <summary>
        /// Harmony prefix shared by three ModelReplacementAPI methods; __0 is their first argument,
        /// the player. For a suppressed player it removes any existing replacement and returns
        /// false, so the original never sets, resets or manages a replacement body. Returning true
        /// lets the original run unchanged.
        /// </summary>
        private static bool SuppressModelReplacementPrefix(PlayerControllerB __0)
        {
            if (__0 == null || !ShouldSuppressEmployeeModel(__0))
            {
                return true;
            }

            RemoveModelReplacementImmediate(__0);
            return false;
        }

        /// <summary>
        /// Prefix on ViewStateManager.UpdatePlayer. For a suppressed player it turns off both name
        /// tag renderers and, for the local player only, the helmet shadow, then skips the original
        /// so it cannot re-enable them. Any reflection failure logs once and lets the original run.
        /// </summary>
        private static bool SuppressViewStateUpdatePlayerPrefix(object __instance)
        {
            try
            {
                var player = vsmControllerField != null ? vsmControllerField.GetValue(__instance) as PlayerControllerB : null;
                if (player == null || !ShouldSuppressEmployeeModel(player))
                {
                    return true;
                }

                // The is-pattern rejects a null reference; the extra != null uses Unity's check so
                // a destroyed renderer is skipped too.
                if (vsmNameTagField != null && vsmNameTagField.GetValue(__instance) is Renderer nameTag && nameTag != null)
                {
                    nameTag.enabled = false;
                }

                if (vsmNameTag2Field != null && vsmNameTag2Field.GetValue(__instance) is Renderer nameTag2 && nameTag2 != null)
                {
                    nameTag2.enabled = false;
                }

                if (player == CharacterMenu.LocalPlayer && vsmHelmetField != null && vsmHelmetField.GetValue(__instance) is Renderer helmet && helmet != null)
                {
                    helmet.shadowCastingMode = ShadowCastingMode.Off;
                }

                return false;
            }
            catch (Exception exception)
            {
                WarnOnce("mrapi.vsm", "ViewStateManager suppression warning: " + exception.Message);
                return true;
            }
        }

        /// <summary>
        /// Decides whether the standard body gives way to a custom character. The local player
        /// defers to CharacterMenu, and a remote player who is neither controlled nor dead gets
        /// false. Otherwise a non-employee suit returns true, then the synced SuppressEmployeeModel
        /// flag, then the student check. For example, a live remote player in an employee suit with
        /// no sync state returns true only if IsRemoteStudentActive does.
        /// </summary>
        internal static bool ShouldSuppressEmployeeModel(PlayerControllerB player)
        {
            if (player == null)
            {
                return false;
            }

            if (player == CharacterMenu.LocalPlayer)
            {
                return CharacterMenu.ShouldSuppressLocalEmployeeModel(player);
            }

            if (!player.isPlayerControlled && !player.isPlayerDead)
            {
                return false;
            }

            if (!CharacterSelection.IsEmployeeSuit(player.currentSuitID))
            {
                return true;
            }

            if (CharacterSync.TryGetState(player.actualClientId, out var syncState, out _) && syncState.SuppressEmployeeModel)
            {
                return true;
            }

            return IsRemoteStudentActive(player);
        }

        /// <summary>
        /// Narrower than ShouldSuppressEmployeeModel: this decides whether the four body renderers
        /// are forced off, and it returns false for a non-employee suit. A remote sync state with
        /// category re4.leon also returns false, so that character hides extras and replacement
        /// bodies but keeps the vanilla body. The player must not be null.
        /// </summary>
        private static bool ShouldHideVanillaBody(PlayerControllerB player)
        {
            if (!CharacterSelection.IsEmployeeSuit(player.currentSuitID))
            {
                return false;
            }

            if (player == CharacterMenu.LocalPlayer)
            {
                return CharacterMenu.ShouldSuppressLocalEmployeeModel(player);
            }

            if (CharacterSync.TryGetState(player.actualClientId, out var syncState, out _) && syncState.SuppressEmployeeModel)
            {
                return syncState.CategoryId != CharacterSelection.LeonId;
            }

            return IsRemoteStudentActive(player);
        }

        /// <summary>
        /// Runs one reconcile pass over every player script. For each player it updates the
        /// controlled and dead edge flags, restores extras for unspawned players, applies remote
        /// employee suit choices and then enforces visibility. Destroyed players are pruned at the
        /// end.
        /// </summary>
        internal static void SyncAllPlayers()
        {
            var round = StartOfRound.Instance;
            if (round?.allPlayerScripts == null)
            {
                return;
            }

            var localPlayer = CharacterMenu.LocalPlayer;
            foreach (var player in round.allPlayerScripts)
            {
                if (player == null)
                {
                    continue;
                }

                var entry = GetTracked(player);
                var controlled = player.isPlayerControlled;
                var dead = player.isPlayerDead;
                // True on the pass where a player becomes controlled, or is alive and controlled
                // again after being dead. For example, WasControlled false and now controlled
                // gives true even when the sync revision is unchanged.
                var justSpawned = (controlled && !entry.WasControlled) || (entry.WasDead && !dead && controlled);
                entry.WasControlled = controlled;
                entry.WasDead = dead;

                // A player who is neither controlled nor dead gets its hidden renderers put back
                // once, and nothing further is done for it.
                if (!controlled && !dead)
                {
                    if (entry.WasSuppressed)
                    {
                        RestoreExtras(player, entry);
                        entry.WasSuppressed = false;
                    }

                    continue;
                }

                // Suit sync runs before EnforcePlayer because suppression reads currentSuitID, so
                // a switched suit is seen in this same pass. Only remote, live, controlled players
                // with sync state qualify.
                if (player != localPlayer && controlled && !dead && CharacterSync.TryGetState(player.actualClientId, out var syncState, out var revision))
                {
                    // The suit is reapplied when the revision moved or the player just came back.
                    // For example, with 3 last applied and 4 reported, the suit is resolved and
                    // switched, then 4 is stored.
                    if (!syncState.SuppressEmployeeModel && syncState.CategoryId == CharacterSelection.EmployeeId &&
                        (revision != entry.LastAppliedSyncRevision || justSpawned))
                    {
                        var resolved = SuitResolver.ResolveEmployeeSuitId(syncState.SuitId, syncState.SuitName);
                        // A negative result leaves the current suit; an equal id skips a redundant
                        // switch.
                        if (resolved >= 0 && player.currentSuitID != resolved)
                        {
                            UnlockableSuit.SwitchSuitForPlayer(player, resolved, false);
                        }

                        entry.LastAppliedSyncRevision = revision;
                    }
                    else if (syncState.SuppressEmployeeModel)
                    {
                        entry.LastAppliedSyncRevision = revision;
                    }
                }

                EnforcePlayer(player, entry);
            }

            PruneDestroyedPlayers();
        }

        /// <summary>
        /// Enforces one spawned player outside the full pass. It leaves the edge flags and suit
        /// sync alone and skips players who are neither controlled nor dead.
        /// </summary>
        internal static void EnforceLate(PlayerControllerB player)
        {
            if (player == null || (!player.isPlayerControlled && !player.isPlayerDead))
            {
                return;
            }

            EnforcePlayer(player, GetTracked(player));
        }

        /// <summary>
        /// Clears forceRenderingOff on the four body renderers only; enabled flags and shadow modes
        /// are left as they are.
        /// </summary>
        internal static void EnsureVanillaBodyBaseline(PlayerControllerB player)
        {
            if (player == null)
            {
                return;
            }

            ResetRendererVisibility(player.thisPlayerModel);
            ResetRendererVisibility(player.thisPlayerModelLOD1);
            ResetRendererVisibility(player.thisPlayerModelLOD2);
            ResetRendererVisibility(player.thisPlayerModelArms);
        }

        /// <summary>
        /// Zeroing the stored revision makes SyncAllPlayers reapply any employee suit whose
        /// revision is non-zero, even one already applied.
        /// </summary>
        internal static void MarkAllForReconcile()
        {
            foreach (var entry in Tracked.Values)
            {
                entry.LastAppliedSyncRevision = 0;
            }
        }

        /// <summary>
        /// Drops state for every player script with this client id, restoring its hidden extras and
        /// badges first and clearing forceRenderingOff on its body, since the next player in that
        /// slot starts untracked and would never be healed.
        /// </summary>
        internal static void ForgetClient(ulong clientId)
        {
            var round = StartOfRound.Instance;
            if (round?.allPlayerScripts == null)
            {
                return;
            }

            foreach (var player in round.allPlayerScripts)
            {
                if (player != null && player.actualClientId == clientId && Tracked.TryGetValue(player, out var entry))
                {
                    RestoreExtras(player, entry);
                    EnsureVanillaBodyBaseline(player);
                    Tracked.Remove(player);
                }
            }
        }

        /// <summary>
        /// Restores extras for every tracked player that Unity still reports as alive, then forgets
        /// all entries; destroyed players are simply dropped.
        /// </summary>
        internal static void Reset()
        {
            foreach (var pair in Tracked)
            {
                if (pair.Key != null)
                {
                    RestoreExtras(pair.Key, pair.Value);
                }
            }

            Tracked.Clear();
        }

        /// <summary>
        /// Applies or undoes suppression for one player. While suppressed it removes any
        /// replacement body, rescans extras at most every 0.25 s, forces them off, and hides the
        /// body unless the player is dead or ShouldHideVanillaBody says no. When suppression ends
        /// it restores extras and starts a 20-call heal. After that it heals only when the main
        /// body renderer was left forced off.
        /// </summary>
        private static void EnforcePlayer(PlayerControllerB player, TrackedPlayer tracked)
        {
            var local = player == CharacterMenu.LocalPlayer;
            var suppress = ShouldSuppressEmployeeModel(player);

            // Remember the visor camera state before the outfit hides it, so that switching back to
            // the stock employee suit hands control back to the game's own lifetime rules.
            if (local && !suppress && !tracked.VisorCameraTracked && player.visorCamera != null && player.visorCamera != player.gameplayCamera)
            {
                tracked.VisorCameraTracked = true;
                tracked.VisorCameraWasEnabled = player.visorCamera.enabled;
            }

            if (suppress)
            {
                RemoveModelReplacementImmediate(player);
                // The first suppressed call scans at once and later ones wait. For example, a scan
                // at 10.0 sets the next one at 10.25, so a call at 10.1 reuses the map and one at
                // 10.3 rescans to pick up renderers added since.
                if (!tracked.WasSuppressed || Time.unscaledTime >= tracked.NextScanAt)
                {
                    tracked.NextScanAt = Time.unscaledTime + 0.25f;
                    CollectExtraRenderersToHide(player, tracked);
                }

                // Reapplied on every call, not only after a scan, so any tracked renderer that was
                // switched back on is forced off again.
                ApplyHiddenExtras(tracked);
                if (!player.isPlayerDead && ShouldHideVanillaBody(player))
                {
                    HideVanillaBody(player);
                }

                tracked.WasSuppressed = true;
                tracked.EverSuppressed = true;
                tracked.HealFramesRemaining = 0;
                return;
            }

            if (tracked.WasSuppressed)
            {
                RestoreExtras(player, tracked);
                tracked.WasSuppressed = false;
                // Twenty calls including this one: if the player is alive, controlled and not in
                // Re4 outfit mode, the count drops to 19 below on this same call. Dead or
                // uncontrolled calls return before the count drops, so the heal waits for them.
                tracked.HealFramesRemaining = 20;
            }

            if (player.isPlayerDead || !player.isPlayerControlled)
            {
                return;
            }

            // When IsRe4OutfitMode is true the body is left as that mode set it; no heal runs and
            // the counter does not drop.
            if (CharacterRoster.IsRe4OutfitMode(player, CharacterSelection.Active(player)))
            {
                return;
            }

            if (tracked.HealFramesRemaining > 0)
            {
                tracked.HealFramesRemaining--;
                HealVanillaEmployeeBody(player, tracked, local);
                return;
            }

            // After the heal window, a body left forced off is healed again, but only for players
            // this code has suppressed at some point, so other players' renderers are left alone.
            if (tracked.EverSuppressed && player.thisPlayerModel != null && player.thisPlayerModel.forceRenderingOff)
            {
                HealVanillaEmployeeBody(player, tracked, local);
            }
        }

        private static void HideVanillaBody(PlayerControllerB player)
        {
            HideBodyRenderer(player.thisPlayerModel);
            HideBodyRenderer(player.thisPlayerModelLOD1);
            HideBodyRenderer(player.thisPlayerModelLOD2);
            HideBodyRenderer(player.thisPlayerModelArms);
        }

        /// <summary>
        /// Shadows are switched off as well. HealVanillaEmployeeBody sets shadow modes back only
        /// for the main and LOD bodies, and only while ModelReplacementAPI support is off.
        /// </summary>
        private static void HideBodyRenderer(Renderer renderer)
        {
            if (renderer == null)
            {
                return;
            }

            renderer.forceRenderingOff = true;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
        }

        private static void ResetRendererVisibility(Renderer renderer)
        {
            if (renderer == null)
            {
                return;
            }

            // Clear mod overrides without forcing a visible state the game did not ask for
            // (arms stay off while dead, LOD1/LOD2 stay off at close range, etc.).
            renderer.forceRenderingOff = false;
        }

        /// <summary>
        /// Undoes HideVanillaBody and visor hiding for a player back in the stock suit. Renderers
        /// are re-enabled only when no replacement body is active, and shadow modes are set only
        /// when ModelReplacementAPI support is off. The local player also has forceRenderingOff
        /// cleared on its visor, crack and goop renderers, and its visor camera is switched on if
        /// it was on when first recorded.
        /// </summary>
        private static void HealVanillaEmployeeBody(PlayerControllerB player, TrackedPlayer tracked, bool local)
        {
            ResetRendererVisibility(player.thisPlayerModel);
            ResetRendererVisibility(player.thisPlayerModelLOD1);
            ResetRendererVisibility(player.thisPlayerModelLOD2);
            ResetRendererVisibility(player.thisPlayerModelArms);

            if (!HasActiveModelReplacement(player))
            {
                if (player.thisPlayerModel != null)
                {
                    player.thisPlayerModel.enabled = true;
                    if (bodyReplacementBaseType == null)
                    {
                        // ShadowsOnly makes the local player's own body cast a shadow without
                        // being drawn; remote players render fully.
                        player.thisPlayerModel.shadowCastingMode = local ? ShadowCastingMode.ShadowsOnly : ShadowCastingMode.On;
                    }
                }

                if (player.thisPlayerModelLOD1 != null && bodyReplacementBaseType == null)
                {
                    player.thisPlayerModelLOD1.enabled = true;
                    player.thisPlayerModelLOD1.shadowCastingMode = ShadowCastingMode.On;
                }

                if (player.thisPlayerModelLOD2 != null && bodyReplacementBaseType == null)
                {
                    player.thisPlayerModelLOD2.enabled = true;
                    player.thisPlayerModelLOD2.shadowCastingMode = ShadowCastingMode.On;
                }

                if (player.thisPlayerModelArms != null && local)
                {
                    player.thisPlayerModelArms.enabled = true;
                }
            }

            if (local)
            {
                RestoreVisorRenderers(player.localVisor);
                var hud = HUDManager.Instance;
                if (hud != null)
                {
                    RestoreVisorRenderers(hud.visorCracksObject != null ? hud.visorCracksObject.transform : null);
                    RestoreVisorRenderers(hud.helmetGoop != null ? hud.helmetGoop.transform : null);
                }

                // The camera is switched on only if it was on when recorded, so a visor camera the
                // game had off stays off. A visor camera that is the gameplay camera itself is
                // left alone.
                if (tracked.VisorCameraTracked && tracked.VisorCameraWasEnabled &&
                    player.visorCamera != null && player.visorCamera != player.gameplayCamera)
                {
                    player.visorCamera.enabled = true;
                }
            }
        }

        /// <summary>
        /// Clears forceRenderingOff on every renderer under root, inactive ones included; a null
        /// root is ignored.
        /// </summary>
        private static void RestoreVisorRenderers(Transform root)
        {
            if (root == null)
            {
                return;
            }

            ScratchRenderers.Clear();
            root.GetComponentsInChildren(true, ScratchRenderers);
            foreach (var renderer in ScratchRenderers)
            {
                if (renderer != null && renderer.forceRenderingOff)
                {
                    renderer.forceRenderingOff = false;
                }
            }
        }

        /// <summary>
        /// Gathers the renderers to hide: everything under the three costume containers, the level
        /// and beta badges found once by object name, and MoreCompany cosmetics. TrackRenderer only
        /// adds new entries, so repeated scans keep each renderer's first recorded value.
        /// </summary>
        private static void CollectExtraRenderersToHide(PlayerControllerB player, TrackedPlayer tracked)
        {
            TrackHierarchy(player.headCostumeContainer, tracked);
            TrackHierarchy(player.headCostumeContainerLocal, tracked);
            TrackHierarchy(player.lowerTorsoCostumeContainer, tracked);

            if (!tracked.BadgesScanned)
            {
                tracked.BadgesScanned = true;
                ScratchRenderers.Clear();
                // Inactive children are included, so badges that are currently inactive are still
                // found.
                player.GetComponentsInChildren(true, ScratchRenderers);
                foreach (var renderer in ScratchRenderers)
                {
                    if (renderer == null)
                    {
                        continue;
                    }

                    var name = renderer.gameObject.name;
                    if (name == "LevelSticker" || name == "BetaBadge")
                    {
                        tracked.Badges.Add(renderer);
                    }
                }
            }

            foreach (var badge in tracked.Badges)
            {
                TrackRenderer(badge, tracked);
            }

            CollectMoreCompanyCosmetics(player, tracked);
        }

        /// <summary>
        /// Reads the spawnedCosmetics collection from each cosmetic component under the player
        /// through reflection, and tracks every Component in it along with its whole hierarchy. Any
        /// failure logs once and keeps the renderers already tracked.
        /// </summary>
        private static void CollectMoreCompanyCosmetics(PlayerControllerB player, TrackedPlayer tracked)
        {
            if (cosmeticApplicationType == null || spawnedCosmeticsField == null)
            {
                return;
            }

            try
            {
                var components = player.GetComponentsInChildren(cosmeticApplicationType, true);
                foreach (var component in components)
                {
                    if (component == null)
                    {
                        continue;
                    }

                    if (!(spawnedCosmeticsField.GetValue(component) is IEnumerable cosmetics))
                    {
                        continue;
                    }

                    foreach (var entry in cosmetics)
                    {
                        if (entry is Component cosmetic && cosmetic != null)
                        {
                            TrackHierarchy(cosmetic.transform, tracked);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                WarnOnce("morecompany.scan", "MoreCompany cosmetic hide warning: " + exception.Message);
            }
        }

        /// <summary>
        /// Adds every renderer under root, inactive ones included. It clears ScratchRenderers, so a
        /// caller must not be iterating that list.
        /// </summary>
        private static void TrackHierarchy(Transform root, TrackedPlayer tracked)
        {
            if (root == null)
            {
                return;
            }

            ScratchRenderers.Clear();
            root.GetComponentsInChildren(true, ScratchRenderers);
            foreach (var renderer in ScratchRenderers)
            {
                TrackRenderer(renderer, tracked);
            }
        }

        /// <summary>
        /// The first recorded value is kept. ApplyHiddenExtras forces renderers off only after they
        /// are tracked, so the stored value is the pre-hide state, and a rescan of a renderer
        /// already forced off does not replace that original with true.
        /// </summary>
        private static void TrackRenderer(Renderer renderer, TrackedPlayer tracked)
        {
            if (renderer == null)
            {
                return;
            }

            if (!tracked.HiddenExtras.ContainsKey(renderer))
            {
                tracked.HiddenExtras.Add(renderer, renderer.forceRenderingOff);
            }
        }

        private static void ApplyHiddenExtras(TrackedPlayer tracked)
        {
            foreach (var renderer in tracked.HiddenExtras.Keys)
            {
                if (renderer != null)
                {
                    renderer.forceRenderingOff = true;
                }
            }
        }

        /// <summary>
        /// Writes back each hidden renderer's original forceRenderingOff value and empties the map,
        /// then clears the force flag on every badge. Badges are re-enabled only when no
        /// replacement body is active, and a null player counts as having none.
        /// </summary>
        private static void RestoreExtras(PlayerControllerB player, TrackedPlayer tracked)
        {
            foreach (var pair in tracked.HiddenExtras)
            {
                if (pair.Key != null)
                {
                    pair.Key.forceRenderingOff = pair.Value;
                }
            }

            tracked.HiddenExtras.Clear();

            var modelReplacementActive = player != null && HasActiveModelReplacement(player);
            foreach (var badge in tracked.Badges)
            {
                if (badge != null)
                {
                    badge.forceRenderingOff = false;
                    if (!modelReplacementActive)
                    {
                        badge.enabled = true;
                    }
                }
            }
        }

        /// <summary>
        /// A replacement counts as active when its component exists and IsActive does not read as
        /// false. If that field is missing or not a bool, the component's presence is enough. A
        /// reflection failure reports false.
        /// </summary>
        private static bool HasActiveModelReplacement(PlayerControllerB player)
        {
            if (bodyReplacementBaseType == null)
            {
                return false;
            }

            try
            {
                var component = player.GetComponent(bodyReplacementBaseType);
                return component != null && !(brbIsActiveField?.GetValue(component) is bool active && !active);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Switches off a replacement body at once. IsActive is cleared and the body, view and
        /// shadow objects are deactivated before the API removal call, so nothing from the
        /// replacement shows in the meantime. Without the API method the component is destroyed
        /// instead. An error logs once and stops the remaining steps.
        /// </summary>
        private static void RemoveModelReplacementImmediate(PlayerControllerB player)
        {
            if (bodyReplacementBaseType == null)
            {
                return;
            }

            try
            {
                var component = player.GetComponent(bodyReplacementBaseType);
                if (component == null)
                {
                    return;
                }

                brbIsActiveField?.SetValue(component, false);
                if (brbModelField?.GetValue(component) is GameObject model && model != null)
                {
                    model.SetActive(false);
                }

                if (brbViewModelField?.GetValue(component) is GameObject viewModel && viewModel != null)
                {
                    viewModel.SetActive(false);
                }

                if (brbShadowModelField?.GetValue(component) is GameObject shadowModel && shadowModel != null)
                {
                    shadowModel.SetActive(false);
                }

                if (removeModelReplacementMethod != null)
                {
                    removeModelReplacementMethod.Invoke(null, new object[] { player });
                }
                else
                {
                    UnityEngine.Object.Destroy(component);
                }
            }
            catch (Exception exception)
            {
                WarnOnce("mrapi.remove", "Could not remove ModelReplacementAPI body: " + exception.Message);
            }
        }

        /// <summary>
        /// A true IsStudent result wins. A false result or a failed call falls through to looking
        /// for an active child named BB+ Student. A failed call also drops the method, so later
        /// checks use only the child lookup.
        /// </summary>
        private static bool IsRemoteStudentActive(PlayerControllerB player)
        {
            if (studentIsStudentMethod != null)
            {
                try
                {
                    if (studentIsStudentMethod.Invoke(null, new object[] { player }) is bool studentActive && studentActive)
                    {
                        return true;
                    }
                }
                catch (Exception exception)
                {
                    WarnOnce("student.check", "Student active check fallback: " + exception.Message);
                    studentIsStudentMethod = null;
                }
            }

            var student = player.transform.Find("BB+ Student");
            return student != null && student.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Returns the entry for player, creating an empty one on the first request.
        /// </summary>
        private static TrackedPlayer GetTracked(PlayerControllerB player)
        {
            if (!Tracked.TryGetValue(player, out var entry))
            {
                Tracked[player] = entry = new TrackedPlayer();
            }

            return entry;
        }

        /// <summary>
        /// Unity reports destroyed objects as equal to null. Such keys are gathered first and
        /// removed after the loop, because removing entries while enumerating Keys would throw.
        /// </summary>
        private static void PruneDestroyedPlayers()
        {
            List<PlayerControllerB> destroyed = null;
            foreach (var player in Tracked.Keys)
            {
                if (player == null)
                {
                    destroyed ??= new List<PlayerControllerB>();
                    destroyed.Add(player);
                }
            }

            if (destroyed == null)
            {
                return;
            }

            foreach (var player in destroyed)
            {
                Tracked.Remove(player);
            }
        }

        /// <summary>
        /// Logs message only the first time key is seen.
        /// </summary>
        private static void WarnOnce(string key, string message)
        {
            if (Warned.Add(key))
            {
                Plugin.Log.LogWarning(message);
            }
        }
    }
}
