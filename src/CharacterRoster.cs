/*
 * Builds the menu's character categories and their skins from registered providers and the ship's
 * suit rack, and resolves a typed name to one of them. Characters keeps the fixed categories that
 * have a matching provider. Skins expands a category into its family's providers, or, for the
 * employee category, into one generated provider per rack suit. TryFind matches a category name
 * first and picks its remembered or active skin through PreferredSkin, then falls back to a unique
 * skin name. CategoryId and the ship and suit helpers classify whatever provider is currently
 * active for a player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LethalCharacterSelect;

/// <summary>
/// A menu entry: Provider stays null for the plain employee default, and Suit is set only for
/// entries built from rack suits.
/// </summary>
internal sealed class CharacterChoice
{
    public CharacterChoice(
        string id,
        string name,
        CharacterProvider? provider = null,
        int? suit = null)
    {
        Id = id;
        Name = name;
        Provider = provider;
        Suit = suit;
    }

    internal string Id { get; }
    internal string Name { get; }
    internal CharacterProvider? Provider { get; }
    internal int? Suit { get; }

    /// <summary>
    /// Rack-suit entries are remembered by suit name, since their id embeds the suit index; every
    /// other entry is remembered by id.
    /// </summary>
    internal string PreferenceKey => Suit.HasValue ? Name : Id;
}

internal static class CharacterRoster
{
    internal static CharacterChoice[] Characters()
    {
        var roster = new[]
        {
            new CharacterChoice(CharacterSelection.EmployeeId, CharacterSelection.EmployeeName),
            new CharacterChoice(
                CharacterSelection.StudentId,
                CharacterSelection.StudentName),
            new CharacterChoice(CharacterSelection.LeonId, "Leon")
        };
        // Employee is always kept, while Student and Leon appear only when a provider with exactly
        // that id is registered.
        return roster
            .Where(choice => choice.Id == CharacterSelection.EmployeeId
                || CharacterSelection.Registered.Any(provider => provider.Id == choice.Id))
            .ToArray();
    }

    /// <summary>
    /// A null provider, or one that is neither the Student or Leon provider nor in the same family,
    /// maps to the employee category; Student is checked before Leon.
    /// </summary>
    internal static string CategoryId(CharacterProvider? active)
    {
        var student = CharacterSelection.Registered.FirstOrDefault(
            provider => provider.Id == CharacterSelection.StudentId);
        if (active != null &&
            (ReferenceEquals(active, student) || CharacterSelection.SameFamily(active, student)))
        {
            return CharacterSelection.StudentId;
        }

        var leon = CharacterSelection.Registered.FirstOrDefault(
            provider => provider.Id == CharacterSelection.LeonId);
        return active != null &&
            (ReferenceEquals(active, leon) || CharacterSelection.SameFamily(active, leon))
                ? CharacterSelection.LeonId
                : CharacterSelection.EmployeeId;
    }

    internal static bool InShip(PlayerControllerB player) => player.isInHangarShipRoom && !player.isInsideFactory;

    /// <summary>
    /// Outfit mode means a Leon-category provider is active while the player wears a suit that no
    /// exclusion claims.
    /// </summary>
    internal static bool IsRe4OutfitMode(PlayerControllerB player, CharacterProvider? active) =>
        active != null &&
        CategoryId(active) == CharacterSelection.LeonId &&
        CharacterSelection.IsEmployeeSuit(player.currentSuitID);

    /// <summary>
    /// Any active provider hides the employee model, except in outfit mode.
    /// </summary>
    internal static bool SuppressesEmployeeModel(PlayerControllerB player, CharacterProvider? active) =>
        active != null && !IsRe4OutfitMode(player, active);

    internal static string EmployeeSuitName(PlayerControllerB player)
    {
        var unlockables = StartOfRound.Instance?.unlockablesList?.unlockables;
        var suit = player.currentSuitID;
        // Yields "" unless the suit index is in range, its unlockable type is 0 and no exclusion
        // claims it.
        return unlockables != null &&
            suit >= 0 &&
            suit < unlockables.Count &&
            unlockables[suit].unlockableType == 0 &&
            CharacterSelection.IsEmployeeSuit(suit)
                ? unlockables[suit].unlockableName ?? ""
                : "";
    }

    internal static int PreferredSkin(
        CharacterChoice[] skins,
        PlayerControllerB player,
        string? remembered)
    {
        // Priority is the remembered key, then the first skin whose provider reports active, then
        // index 0: with no match, FindIndex gives -1 and Math.Max turns it into 0.
        var index = Array.FindIndex(skins, choice => choice.PreferenceKey == remembered);
        if (index >= 0) return index;
        index = Array.FindIndex(skins, choice => choice.Provider?.IsActive(player) == true);
        return Math.Max(0, index);
    }

    internal static CharacterChoice[] Skins(string category)
    {
        if (category == CharacterSelection.EmployeeId) return EmployeeSkins();

        var primary = CharacterSelection.Registered.FirstOrDefault(provider => provider.Id == category);
        if (primary == null) return Array.Empty<CharacterChoice>();

        // Keeps registry order (Order, then Id), so the primary provider need not come first.
        return CharacterSelection.Registered
            .Where(provider => ReferenceEquals(provider, primary) || CharacterSelection.SameFamily(provider, primary))
            .Select(provider => new CharacterChoice(provider.Id, SkinName(category, provider), provider))
            .ToArray();
    }

    internal static bool TryFind(
        string requested,
        PlayerControllerB player,
        Func<string, string?> remembered,
        out CharacterChoice? choice,
        out string category,
        out string error)
    {
        // Strips outer whitespace and quotes, then collapses inner whitespace, so "\"  Jacket
        // Leon \"" becomes "Jacket Leon"; matching ignores case.
        string name = Normalize(requested.Trim().Trim('"'));
        choice = null;
        category = "";
        // Set up front so that every false return carries a message.
        error = $"No available character or suit named '{requested}'. Type SELECT CHARACTER to browse.";

        var entries = Characters();
        // A category name takes precedence over any skin with the same name.
        var categoryMatch = entries.FirstOrDefault(entry => Matches(entry.Name, name));
        if (categoryMatch != null)
        {
            var skins = Skins(categoryMatch.Id);
            if (skins.Length == 0) return false;
            category = categoryMatch.Id;
            choice = skins[PreferredSkin(skins, player, remembered(category))];
            return true;
        }

        // Fallback: every skin of every category is tried against its menu name and its provider's
        // display name, and only a single hit counts.
        var matches = entries.SelectMany(
            entry => Skins(entry.Id).Select(skin => (category: entry.Id, choice: skin)))
            .Where(entry => Matches(entry.choice.Name, name) ||
                Matches(entry.choice.Provider?.DisplayName, name))
            .ToArray();
        if (matches.Length == 0) return false;
        if (matches.Length > 1)
        {
            error = $"More than one character or suit is named '{requested}'. Type SELECT CHARACTER to pick one.";
            return false;
        }

        (category, choice) = matches[0];
        return true;
    }

    private static bool Matches(string? name, string normalized) =>
        name != null && string.Equals(Normalize(name), normalized, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An empty separator array makes Split break on any whitespace.
    /// </summary>
    private static string Normalize(string value) =>
        string.Join(" ", value.Split(Array.Empty<char>(),
            StringSplitOptions.RemoveEmptyEntries));

    private static string SkinName(string category, CharacterProvider provider)
    {
        // Outside Leon, only the Student provider that still carries its default display name is
        // renamed, to "Student".
        if (category != CharacterSelection.LeonId)
        {
            return provider.Id == CharacterSelection.StudentId &&
                provider.DisplayName == CharacterSelection.StudentName
                    ? "Student"
                    : provider.DisplayName;
        }

        // Leon names lose the gameplay suffix and are rewritten as "X Leon": "Leon (Casual) (RE4
        // Gameplay)" becomes "Leon (Casual)", then "Casual Leon"; the Leon-id provider itself is
        // always "Jacket Leon".
        const string gameplaySuffix = " (RE4 Gameplay)";
        const string leonPrefix = "Leon (";
        var name = provider.DisplayName;
        if (name.EndsWith(gameplaySuffix, StringComparison.Ordinal))
            name = name.Substring(0, name.Length - gameplaySuffix.Length);
        if (provider.Id == CharacterSelection.LeonId) return "Jacket Leon";
        return name.StartsWith(leonPrefix, StringComparison.Ordinal) && name.EndsWith(")", StringComparison.Ordinal)
            ? name.Substring(leonPrefix.Length, name.Length - leonPrefix.Length - 1) + " Leon"
            : name;
    }

    private static CharacterChoice[] EmployeeSkins()
    {
        var unlockables = StartOfRound.Instance?.unlockablesList?.unlockables;
        if (unlockables == null) return new[] { new CharacterChoice(CharacterSelection.EmployeeId, "Default") };

        var skins = new List<CharacterChoice>();
        // Sorting by synced id keeps the menu order stable; suits are skipped when unspawned, out
        // of sync with their local id, out of range, not type 0, excluded, or already listed.
        foreach (var rackSuit in UnityEngine.Object.FindObjectsOfType<UnlockableSuit>(true)
                     .OrderBy(s => s.syncedSuitID.Value))
        {
            var id = rackSuit.syncedSuitID.Value;
            if (!rackSuit.IsSpawned || rackSuit.suitID != id || id < 0 || id >= unlockables.Count ||
                unlockables[id].unlockableType != 0 || !CharacterSelection.IsEmployeeSuit(id) ||
                skins.Any(choice => choice.Suit == id)) continue;
            var name = unlockables[id].unlockableName;
            var characterId = $"{CharacterSelection.EmployeeId}.{id}";
            // These providers are never registered, so CharacterSelection.Active ignores them and
            // a suit counts as active only while no registered provider is. Each lambda captures
            // its own rackSuit and id. Unity's null check also catches a destroyed suit, and
            // entering is refused outside the ship.
            var provider = new CharacterProvider(
                characterId,
                name,
                0,
                actor => actor.currentSuitID == id && CharacterSelection.Active(actor) == null,
                (actor, entering) => entering
                    ? rackSuit == null || !rackSuit.IsSpawned
                        ? "This suit is no longer available."
                        : !InShip(actor)
                            ? "Return to the ship to change employee suits."
                            : null
                    : null,
                (actor, entering) =>
                {
                    if (entering && rackSuit != null && rackSuit.IsSpawned)
                        rackSuit.SwitchSuitToThis(actor);
                });
            skins.Add(new CharacterChoice(characterId, name, provider, id));
        }

        // The single "Default" entry keeps the employee category selectable when no suit
        // qualifies.
        return skins.Count > 0
            ? skins.ToArray()
            : new[] { new CharacterChoice(CharacterSelection.EmployeeId, "Default") };
    }
}
