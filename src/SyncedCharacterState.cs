/*
 * Holds one player's synced selection as an immutable value and builds it from a live player. A
 * separate helper maps a suit id and name back to a usable employee suit index. Equality compares
 * every field with ordinal string comparison, which lets CharacterSync skip sending an unchanged
 * state.
 */
using System;
using GameNetcodeStuff;

namespace LethalCharacterSelect;

/// <summary>
/// The host-relayed selection needed by every peer.
/// </summary>
internal readonly struct SyncedCharacterState : IEquatable<SyncedCharacterState>
{
    /// <summary>
    /// Null ids become lc.employee and a null suit name becomes "", so states built here never
    /// carry null strings.
    /// </summary>
    internal SyncedCharacterState(string characterId, string categoryId, bool suppressEmployeeModel, int suitId, string suitName)
    {
        CharacterId = characterId ?? CharacterSelection.EmployeeId;
        CategoryId = categoryId ?? CharacterSelection.EmployeeId;
        SuppressEmployeeModel = suppressEmployeeModel;
        SuitId = suitId; SuitName = suitName ?? "";
    }

    internal string CharacterId { get; }
    internal string CategoryId { get; }
    internal bool SuppressEmployeeModel { get; }
    internal int SuitId { get; }
    internal string SuitName { get; }

    internal static SyncedCharacterState Capture(PlayerControllerB player, CharacterProvider? active, bool forceSuppress = false,
        string? overrideCharacterId = null, string? overrideCategoryId = null)
    {
        var suppress = forceSuppress || CharacterRoster.SuppressesEmployeeModel(player, active);
        var categoryId = overrideCategoryId ?? (suppress ? CharacterRoster.CategoryId(active) : CharacterSelection.EmployeeId);
        // Without an override, a suppressed state takes the active provider's Id, or falls back to
        // the category id when no provider is active.
        var characterId = overrideCharacterId ?? (suppress ? active?.Id ?? categoryId : CharacterSelection.EmployeeId);
        // A suppressed state carries no suit (id -1, empty name). The overrides only take effect
        // in this branch; the employee branch below always reports lc.employee.
        if (suppress) return new SyncedCharacterState(characterId, categoryId, true, -1, "");

        // A suit that is not an employee suit is sent as -1 with an empty name, since
        // EmployeeSuitName names employee suits only; the receiver then keeps the suit it has.
        var suitId = CharacterSelection.IsEmployeeSuit(player.currentSuitID) ? player.currentSuitID : -1;
        var suitName = CharacterRoster.EmployeeSuitName(player);
        return new SyncedCharacterState(CharacterSelection.EmployeeId, CharacterSelection.EmployeeId, false, suitId, suitName);
    }

    public bool Equals(SyncedCharacterState other) => SuppressEmployeeModel == other.SuppressEmployeeModel && SuitId == other.SuitId &&
        string.Equals(CharacterId, other.CharacterId, StringComparison.Ordinal) &&
        string.Equals(CategoryId, other.CategoryId, StringComparison.Ordinal) &&
        string.Equals(SuitName, other.SuitName, StringComparison.Ordinal);
    public override bool Equals(object? obj) => obj is SyncedCharacterState other && Equals(other);
    /// <summary>
    /// The hash uses the same five fields as Equals, so equal states hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(CharacterId, CategoryId, SuppressEmployeeModel, SuitId, SuitName);
    public static bool operator ==(SyncedCharacterState left, SyncedCharacterState right) => left.Equals(right);
    public static bool operator !=(SyncedCharacterState left, SyncedCharacterState right) => !left.Equals(right);
}

internal static class SuitResolver
{
    internal static int ResolveEmployeeSuitId(int preferredId, string? suitName)
    {
        var unlockables = StartOfRound.Instance?.unlockablesList?.unlockables;
        if (unlockables is null) return -1;

        // The preferred id is usable only if it is in range, its unlockableType is 0 and
        // CharacterSelection accepts it as an employee suit.
        var hasPreferred = preferredId >= 0 && preferredId < unlockables.Count && unlockables[preferredId].unlockableType == 0
            && CharacterSelection.IsEmployeeSuit(preferredId);
        if (hasPreferred && (string.IsNullOrEmpty(suitName) || string.Equals(unlockables[preferredId].unlockableName, suitName, StringComparison.OrdinalIgnoreCase)))
            return preferredId;

        // If the names differ, a matching name wins. For example, preferred 3 is named "A" and
        // suitName is "B" at index 5, so the result is 5. Comparison ignores case, and the first
        // match is taken.
        if (!string.IsNullOrEmpty(suitName))
        {
            for (var id = 0; id < unlockables.Count; id++)
                if (unlockables[id].unlockableType == 0 && CharacterSelection.IsEmployeeSuit(id) &&
                    string.Equals(unlockables[id].unlockableName, suitName, StringComparison.OrdinalIgnoreCase))
                    return id;
        }

        // With no name match, a usable preferred id is still returned (3 in the example above);
        // otherwise the result is -1.
        return hasPreferred ? preferredId : -1;
    }
}
