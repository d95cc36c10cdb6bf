/*
 * Carries one player's switch from a current character provider to a destination in two timed
 * phases. Start ends at once when the destination is already selected or a provider reports a
 * reason. Otherwise it asks the old provider to release control, unless there is none or both
 * share a family. Advance is then called again with the current time, and once the old provider is
 * inactive it enters the destination. Each step returns null while waiting, an empty string when
 * done, or a message on refusal or after the five-second timeout.
 */
using GameNetcodeStuff;

namespace LethalCharacterSelect;

internal sealed class CharacterChange(PlayerControllerB player, CharacterProvider current, CharacterProvider destination, string displayName = null,
    System.Action<PlayerControllerB> beforeEnter = null)
{
    private const float Timeout = 5f;
    private readonly PlayerControllerB player = player;
    private readonly CharacterProvider previous = current;
    private readonly CharacterProvider destination = destination;
    private readonly string displayName = displayName;
    private readonly System.Action<PlayerControllerB> beforeEnter = beforeEnter;
    private bool entering;
    private float deadline;

    internal bool Targets(PlayerControllerB owner) => player == owner;
    internal CharacterProvider Destination => destination;
    /// <summary>
    /// Prefers the explicit name, then the destination's active or plain name, and "Employee" when
    /// there is no destination.
    /// </summary>
    internal string TargetName => displayName ?? (destination != null ? (destination.IsActive(player) ?
        destination.ActiveDisplayName(player) : destination.DisplayName) : CharacterSelection.EmployeeName);

    internal static string Unavailable(PlayerControllerB player, CharacterProvider previous, CharacterProvider destination) =>
        IsAlreadySelected(player, previous, destination) ? null : previous?.Unavailable(player, false) ?? destination?.Unavailable(player, true);
    internal static bool IsAlreadySelected(PlayerControllerB player, CharacterProvider previous,
        CharacterProvider destination) => previous == destination || (previous == null && destination?.IsActive(player) == true);
    internal string Start(float now)
    {
        if(IsAlreadySelected(player, previous, destination))
            return string.Empty;
        string unavailable = Unavailable(player, previous, destination);
        if(unavailable != null)
            return unavailable;
        if(previous == null || CharacterSelection.SameFamily(previous, destination))
            return Enter(now);
        deadline = now + Timeout;
        previous.Request(player, false);
        return Advance(now);
    }
    internal string Advance(float now, bool canEnter = true)
    {
        if(entering)
            return destination != null && !destination.IsActive(player) ? (now >= deadline ? TargetName + " did not respond." : null) : string.Empty;
        if(previous != null && previous.IsActive(player))
            return now >= deadline ? previous.DisplayName + " did not release control." : null;
        return canEnter ? Enter(now) : "Return to the ship to switch characters.";
    }
    private string Enter(float now)
    {
        // Set first so later Advance calls wait on the destination instead of entering again, even
        // when this returns a message.
        entering = true;
        deadline = now + Timeout;
        CharacterProvider active = CharacterSelection.Active(player);
        if(active != null && active != destination && !CharacterSelection.SameFamily(active, destination))
            return active.ActiveDisplayName(player) + " became active during the switch.";
        if(destination == null || destination.IsActive(player))
            return string.Empty;
        string unavailable = destination.Unavailable(player, true);
        if(unavailable != null)
            return unavailable;
        if(previous != null && previous != destination && !CharacterSelection.SameFamily(previous, destination))
            beforeEnter?.Invoke(player);
        destination.Request(player, true);
        return destination.IsActive(player) ? string.Empty : null;
    }
}
