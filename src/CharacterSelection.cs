/*
 * Registry through which other add-ons supply character providers, family groupings, previews,
 * menu blockers and suit exclusions. Register stores each provider by id and rebuilds a sorted
 * array, which Registered and Active read. Active takes the last provider in that order that
 * reports active, so a higher Order wins when several are active. CurrentCharacter falls back to a
 * synced lookup and then to the employee id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace LethalCharacterSelect;

/// <summary>A character choice supplied by another mod.</summary>
public sealed class CharacterProvider
{
    /// <summary>
    /// isActive reports whether the player currently shows this character. unavailable returns a
    /// refusal message, or null to allow, for the given entering flag. request carries out the
    /// switch. Without activeDisplayName, DisplayName is used.
    /// </summary>
    public CharacterProvider(
        string id,
        string displayName,
        int order,
        Func<PlayerControllerB, bool> isActive,
        Func<PlayerControllerB, bool, string?> unavailable,
        Action<PlayerControllerB, bool> request,
        Func<PlayerControllerB, string>? activeDisplayName = null)
    {
        Id = id;
        DisplayName = displayName;
        Order = order;
        IsActive = isActive;
        Unavailable = unavailable;
        Request = request;
        ActiveDisplayName = activeDisplayName ?? (_ => DisplayName);
    }

    public string Id { get; }
    public string DisplayName { get; }
    internal int Order { get; }
    internal Func<PlayerControllerB, bool> IsActive { get; }
    internal Func<PlayerControllerB, string> ActiveDisplayName { get; }
    internal Func<PlayerControllerB, bool, string?> Unavailable { get; }
    internal Action<PlayerControllerB, bool> Request { get; }
}

/// <summary>
/// Exactly one of Model or Sprite is set, depending on the constructor used.
/// </summary>
public sealed class CharacterPreview
{
    public CharacterPreview(GameObject model)
    {
        Model = model;
    }

    public CharacterPreview(Sprite sprite)
    {
        Sprite = sprite;
    }

    public GameObject? Model { get; }
    public Sprite? Sprite { get; }
}

public static class CharacterSelection
{
    public const string PluginId = "lethal.characterselect";
    internal const string EmployeeName = "Employee";
    public const string EmployeeId = "lc.employee";
    public const string StudentName = "Baldi's Basics +";
    public const string StudentId = "bbplus.student";
    public const string LeonId = "re4.leon";

    public static bool MenuOpen { get; internal set; }

    public static void Register(CharacterProvider provider)
    {
        // The employee id is reserved; a duplicate id throws from Dictionary.Add before the sorted
        // array changes.
        if (provider == null) throw new ArgumentNullException(nameof(provider));
        if (string.IsNullOrWhiteSpace(provider.Id) || provider.Id == EmployeeId)
            throw new ArgumentException("A provider needs a unique id.", nameof(provider));
        Providers.Add(provider.Id, provider);
        // Re-sorted on each registration so that ties in Order resolve by ordinal id.
        ordered = Providers.Values.OrderBy(p => p.Order).ThenBy(p => p.Id, StringComparer.Ordinal).ToArray();
    }

    public static void RegisterFamily(string characterId, string family)
    {
        // Each character id may join only one family; a second call for the same id throws.
        Families.Add(characterId, family);
    }

    public static void RegisterPreview(
        string characterId,
        Func<PlayerControllerB, CharacterPreview?> preview)
    {
        Previews.Add(characterId, preview);
    }

    internal static CharacterPreview? Preview(string id, PlayerControllerB player) =>
        Previews.TryGetValue(id, out var preview) ? preview(player) : null;

    /// <summary>
    /// False when either side is null or has no registered family, so callers check reference
    /// equality separately.
    /// </summary>
    internal static bool SameFamily(CharacterProvider? a, CharacterProvider? b) =>
        a != null && b != null &&
        Families.TryGetValue(a.Id, out var left) &&
        Families.TryGetValue(b.Id, out var right) &&
        left == right;

    public static void RegisterMenuBlocker(string id, Func<bool> blocked)
    {
        Blockers.Add(id, blocked);
    }

    public static void RegisterEmployeeSuitExclusion(Func<int, bool> ownedByProvider)
    {
        EmployeeSuitExclusions.Add(ownedByProvider);
    }

    /// <summary>
    /// A suit id claimed by any exclusion stops counting as an employee suit.
    /// </summary>
    internal static bool IsEmployeeSuit(int id) =>
        !EmployeeSuitExclusions.Any(exclude => exclude(id));

    internal static Func<PlayerControllerB, string>? SyncedCharacterLookup { get; set; }
    internal static IReadOnlyList<CharacterProvider> Registered => ordered;

    /// <summary>
    /// The menu is blocked while any registered blocker returns true.
    /// </summary>
    internal static bool IsBlocked() => Blockers.Values.Any(blocked => blocked());

    internal static CharacterProvider? Active(PlayerControllerB player) =>
        ordered.LastOrDefault(provider => provider.IsActive(player));

    /// <summary>The selected character's stable id for synced clients.</summary>
    public static string CurrentCharacter(PlayerControllerB player) =>
        Active(player)?.Id ?? SyncedCharacterLookup?.Invoke(player) ?? EmployeeId;

    private static readonly Dictionary<string, CharacterProvider> Providers =
        new Dictionary<string, CharacterProvider>(StringComparer.Ordinal);
    private static readonly Dictionary<string, Func<bool>> Blockers =
        new Dictionary<string, Func<bool>>(StringComparer.Ordinal);
    private static readonly Dictionary<string, string> Families =
        new Dictionary<string, string>(StringComparer.Ordinal);
    private static readonly Dictionary<string, Func<PlayerControllerB, CharacterPreview?>> Previews =
        new Dictionary<string, Func<PlayerControllerB, CharacterPreview?>>(StringComparer.Ordinal);
    private static readonly List<Func<int, bool>> EmployeeSuitExclusions =
        new List<Func<int, bool>>();
    /// <summary>
    /// Replaced wholesale on each registration, never mutated in place.
    /// </summary>
    private static CharacterProvider[] ordered = Array.Empty<CharacterProvider>();
}
