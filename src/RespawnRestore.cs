/*
 * Remembers the local player's last chosen character and brings it back after a death and revive
 * or a ship reset. ObserveDead arms a restore once per death, ArmRestore once per reset, and
 * EvaluateRestore decides each frame whether the restore starts now, waits (blocked, not yet
 * settled, provider not yet registered) or fails. Start and Failed both disarm, so a restore is
 * begun at most once and a failure is not repeated.
 */
using System.Linq;
using GameNetcodeStuff;

namespace LethalCharacterSelect;

internal enum RestoreDecision
{
    None,
    Blocked,
    Settling,
    AwaitingProvider,
    Start,
    Failed
}

internal sealed class RespawnRestore
{
    /// <summary>
    /// Seconds the player must be alive (or the reset done) before the restore starts, and how long
    /// a missing provider is waited for before the restore fails.
    /// </summary>
    private const float SettleDelay = 1f;
    private const float ProviderWait = 10f;
    private bool dead;
    private float readyAt;

    internal sealed class Selection(string categoryId, string preferenceKey)
    {
        internal string CategoryId { get; } = categoryId;
        internal string PreferenceKey { get; } = preferenceKey;
    }

    internal Selection LastSelected { get; private set; }
    internal bool PendingRestore { get; private set; }

    internal bool SuppressesEmployeeWhileDeadOrRestoring =>
        (dead || PendingRestore) && LastSelected != null && LastSelected.CategoryId != CharacterSelection.EmployeeId;

    internal void ObserveDead(PlayerControllerB player)
    {
        if (dead) return;
        dead = true;
        PendingRestore = LastSelected != null;
    }

    /// <summary>
    /// Coming back alive starts the settle time. With no restore armed, no change pending and
    /// nothing blocking, the live character (a rack suit, say) becomes the one to restore.
    /// </summary>
    internal void ObserveAlive(PlayerControllerB player, bool blocked, bool pending, float now)
    {
        if (dead)
        {
            dead = false;
            readyAt = now + SettleDelay;
        }
        if (!PendingRestore && !pending && !blocked) Capture(player);
    }

    internal void SnapshotBeforeReset(PlayerControllerB player)
    {
        if (player != null && !dead && !PendingRestore) Capture(player);
    }

    internal void ArmRestore(float now)
    {
        PendingRestore = true;
        readyAt = now + SettleDelay;
    }

    internal void Reset()
    {
        LastSelected = null;
        PendingRestore = dead = false;
    }

    internal void CancelPending() => PendingRestore = false;

    internal void RecordSelection(string categoryId, string preferenceKey)
    {
        LastSelected = new Selection(categoryId, preferenceKey);
        PendingRestore = false;
    }

    internal RestoreDecision EvaluateRestore(PlayerControllerB player, bool blocked, float now, out CharacterChoice choice,
        out string categoryId, out string failureReason)
    {
        choice = null;
        var target = LastSelected?.CategoryId;
        categoryId = target;
        failureReason = null;
        if (!PendingRestore || LastSelected == null || dead) return RestoreDecision.None;
        if (blocked) return RestoreDecision.Blocked;
        if (now < readyAt) return RestoreDecision.Settling;
        if (target != CharacterSelection.EmployeeId && !CharacterSelection.Registered.Any(provider => provider.Id == target))
        {
            if (now < readyAt + ProviderWait) return RestoreDecision.AwaitingProvider;
            PendingRestore = false;
            failureReason = target + " is not installed.";
            return RestoreDecision.Failed;
        }
        PendingRestore = false;
        var key = LastSelected.PreferenceKey;
        choice = CharacterRoster.Skins(target).FirstOrDefault(skin => skin.PreferenceKey == key);
        if (choice == null)
        {
            failureReason = key + " is no longer available.";
            return RestoreDecision.Failed;
        }
        return CharacterChange.IsAlreadySelected(player, CharacterSelection.Active(player), choice.Provider)
            ? RestoreDecision.None : RestoreDecision.Start;
    }

    /// <summary>
    /// Rack suits are remembered by suit name, every other character by its provider id, matching
    /// CharacterChoice.PreferenceKey.
    /// </summary>
    private void Capture(PlayerControllerB player)
    {
        var active = CharacterSelection.Active(player);
        var category = CharacterRoster.CategoryId(active);
        var key = active?.Id ?? CharacterRoster.EmployeeSuitName(player);
        if (key.Length > 0) LastSelected = new Selection(category, key);
    }
}
