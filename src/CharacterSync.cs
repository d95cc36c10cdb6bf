/*
 * Keeps each player's character and suit selection in step over one named Netcode message channel,
 * with entries keyed by client id. Tick must run repeatedly. It follows the current
 * NetworkManager, registers the message handler and has a non-host client ask the host once for a
 * snapshot. PublishLocal stores the local choice, then either relays it (on the host) or sends it
 * to the host, which stores it and forwards it to every other client. Clients that join late get
 * the host's stored entries through SendSnapshot, and Detach drops every entry when the session
 * stops or the manager changes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GameNetcodeStuff;
using Unity.Netcode;

namespace LethalCharacterSelect;

/// <summary>
/// Keeps one host-owned selection per client. Late joiners receive the roster's
/// current state before ordinary relayed updates.
/// </summary>
internal static class CharacterSync
{
    private const string Channel = "LethalCharacterSelect/v1";
    /// <summary>
    /// Applied on both ends: WriteString truncates longer values to this many bytes, and ReadString
    /// rejects any length above it.
    /// </summary>
    private const int MaxStringBytes = 384;
    /// <summary>
    /// Receive drops a whole update whose suit id falls outside -1..4096, and -1 is the value used
    /// for "no employee suit".
    /// </summary>
    private const int MaxSuitId = 4096;

    /// <summary>
    /// Written as the first byte of every message; Receive ignores any other byte value.
    /// </summary>
    private enum MessageKind : byte
    {
        StateUpdate = 1,
        RequestSnapshot = 2
    }

    private static NetworkManager? network;
    private static bool registered;
    /// <summary>
    /// Set once per attach so a client asks for the snapshot only a single time; Detach clears it
    /// so a new session asks again.
    /// </summary>
    private static bool snapshotRequested;
    /// <summary>
    /// PublishLocal uses this flag and lastPublished to skip sending a state equal to the one it
    /// last sent.
    /// </summary>
    private static bool hasPublished;
    private static SyncedCharacterState lastPublished;
    private static readonly Dictionary<ulong, Entry> States = new();
    /// <summary>
    /// Store pre-increments this, so the first stored entry gets revision 2. Revision 0, which
    /// TryGetState returns on a miss, never names a stored entry. Detach does not reset the
    /// counter, so revisions keep rising across sessions.
    /// </summary>
    private static int nextRevision = 1;

    internal static void Tick()
    {
        var current = NetworkManager.Singleton;
        // A different or vanished manager makes the old callbacks and stored states stale, so they
        // are torn down before the new manager's callbacks are added.
        if (current != network)
        {
            Detach();
            network = current;
            if (network != null)
            {
                network.OnClientConnectedCallback += OnClientConnected;
                network.OnClientDisconnectCallback += OnClientDisconnected;
            }
        }

        // Detach also nulls network, so on the next Tick the same manager is picked up again and
        // the callbacks are re-added.
        if (network == null || !network.IsListening) { if (registered) Detach(); return; }
        // Registration is retried on every tick until the manager has a CustomMessagingManager.
        if (!registered && network.CustomMessagingManager is not null)
        { network.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Receive); registered = true; }
        // Only a connected non-host client sends the request; the host answers it in Receive.
        if (registered && !network.IsServer && network.IsConnectedClient && !snapshotRequested)
        { snapshotRequested = true; Send(NetworkManager.ServerClientId, MessageKind.RequestSnapshot); }
    }

    internal static void PublishLocal(SyncedCharacterState state, bool force = false)
    {
        if (network == null || !network.IsListening || !registered) return;
        // force resends even an unchanged state, for example so that the host forwards it again.
        if (!force && hasPublished && lastPublished == state) return;
        hasPublished = true; lastPublished = state;
        var sender = network.LocalClientId;
        // The local entry is stored first so that lookups for this client see its own choice
        // without waiting for a round trip.
        Store(sender, state);
        if (network.IsServer) RelayState(sender, state);
        else SendState(NetworkManager.ServerClientId, sender, state);
    }

    internal static bool TryGetState(ulong clientId, out SyncedCharacterState state, out int revision)
    {
        if (States.TryGetValue(clientId, out var entry)) { state = entry.State; revision = entry.Revision; return true; }
        state = default; revision = 0; return false;
    }

    /// <summary>
    /// Returns null for a player slot that is not player-controlled, and also when no entry exists
    /// for that client id.
    /// </summary>
    internal static string? SyncedCharacterId(PlayerControllerB? player)
    {
        if (player == null || !player.isPlayerControlled) return null;
        return States.TryGetValue(player.actualClientId, out var entry) ? entry.State.CharacterId : null;
    }

    internal static void Detach()
    {
        if (network != null)
        {
            network.CustomMessagingManager?.UnregisterNamedMessageHandler(Channel);
            network.OnClientConnectedCallback -= OnClientConnected;
            network.OnClientDisconnectCallback -= OnClientDisconnected;
        }
        network = null; registered = false; snapshotRequested = false; hasPublished = false;
        // Stored states are cleared and PlayerModelSync is reset together, so models are not left
        // applied from entries that no longer exist.
        lastPublished = default; States.Clear(); PlayerModelSync.Reset();
    }

    private static void Store(ulong clientId, SyncedCharacterState state)
    {
        States[clientId] = new Entry(state, ++nextRevision);
    }

    private static void OnClientConnected(ulong clientId)
    {
        // A joining client also sends RequestSnapshot, so it can receive the entries twice; Store
        // simply overwrites them.
        if (network?.IsServer == true && clientId != network.LocalClientId) SendSnapshot(clientId);
    }

    private static void OnClientDisconnected(ulong clientId) { States.Remove(clientId); PlayerModelSync.ForgetClient(clientId); }

    private static void SendSnapshot(ulong recipient)
    {
        if (network?.IsServer != true || !network.ConnectedClients.ContainsKey(recipient)) return;
        // Skips the recipient's own entry and the entries of clients that are no longer connected.
        foreach (var pair in States)
            if (pair.Key != recipient && network.ConnectedClients.ContainsKey(pair.Key))
                SendState(recipient, pair.Key, pair.Value.State);
    }

    private static void RelayState(ulong ownerClientId, SyncedCharacterState state)
    {
        // Updates from clients that are no longer connected are dropped and not stored.
        if (network?.IsServer != true || !network.ConnectedClients.ContainsKey(ownerClientId)) return;
        Store(ownerClientId, state);
        // The host is skipped because it has just stored the state, and the owner is skipped
        // because it sent the state.
        foreach (var recipient in network.ConnectedClientsIds)
            if (recipient != network.LocalClientId && recipient != ownerClientId)
                SendState(recipient, ownerClientId, state);
    }

    private static void SendState(ulong recipient, ulong ownerClientId, SyncedCharacterState state)
    {
        Send(recipient, MessageKind.StateUpdate, writer =>
        {
            // The field order here (owner, suppress flag, suit id, three strings) must match the
            // order in which Receive reads them.
            writer.WriteValueSafe(ref ownerClientId);
            var suppress = state.SuppressEmployeeModel;
            writer.WriteValueSafe(ref suppress);
            var suitId = state.SuitId;
            writer.WriteValueSafe(ref suitId);
            WriteString(writer, state.CharacterId);
            WriteString(writer, state.CategoryId);
            WriteString(writer, state.SuitName);
        });
    }

    private static void Send(ulong recipient, MessageKind kind, Action<FastBufferWriter>? payload = null)
    {
        if (network?.IsListening != true || network.CustomMessagingManager is null) return;
        if (network.IsServer && recipient != network.LocalClientId && !network.ConnectedClients.ContainsKey(recipient)) return;
        // The largest payload is 1 kind byte + 8 owner + 1 flag + 4 suit id + 3 × (2 + 384) string
        // bytes = 1172 bytes, which stays under the 2048-byte maximum.
        using var writer = new FastBufferWriter(256, Unity.Collections.Allocator.Temp, 2048);
        var value = (byte)kind; writer.WriteValueSafe(ref value); payload?.Invoke(writer);
        // ReliableSequenced delivers each sender's messages in the order sent, so relayed updates
        // arrive in the order the host issued them.
        network.CustomMessagingManager.SendNamedMessage(Channel, recipient, writer, NetworkDelivery.ReliableSequenced);
    }

    private static void Receive(ulong sender, FastBufferReader reader)
    {
        // Clients act only on messages from the host, while the host accepts messages from any
        // peer.
        if (network == null || (!network.IsServer && sender != NetworkManager.ServerClientId)) return;
        try
        {
            if (!reader.TryBeginRead(1)) return;
            reader.ReadValueSafe(out byte raw); var kind = (MessageKind)raw;
            if (kind == MessageKind.RequestSnapshot) { if (network.IsServer && network.ConnectedClients.ContainsKey(sender)) SendSnapshot(sender); return; }
            if (kind != MessageKind.StateUpdate) return;
            // The host reads the owner field but files the update under sender in RelayState, so
            // only clients use the written owner.
            reader.ReadValueSafe(out ulong owner); reader.ReadValueSafe(out bool suppress); reader.ReadValueSafe(out int suitId);
            var characterId = ReadString(reader); var categoryId = ReadString(reader); var suitName = ReadString(reader);
            // The range check runs after all fields are read; an invalid id drops the whole
            // update.
            if (suitId < -1 || suitId > MaxSuitId) return;
            // Blank ids become lc.employee, the id used for the default employee model throughout.
            if (string.IsNullOrWhiteSpace(characterId)) characterId = CharacterSelection.EmployeeId;
            if (string.IsNullOrWhiteSpace(categoryId)) categoryId = CharacterSelection.EmployeeId;
            var state = new SyncedCharacterState(characterId, categoryId, suppress, suitId, suitName);
            if (network.IsServer) RelayState(sender, state);
            else if (owner != network.LocalClientId) Store(owner, state);
        }
        catch (Exception error) { Plugin.Log.LogWarning($"Ignored invalid character sync message: {error.Message}"); }
    }

    private static void WriteString(FastBufferWriter writer, string? value)
    {
        if (string.IsNullOrEmpty(value)) { ushort empty = 0; writer.WriteValueSafe(ref empty); return; }
        // Truncation counts bytes, not characters: a 500-byte value is sent as its first 384
        // bytes.
        var bytes = Encoding.UTF8.GetBytes(value); var count = Math.Min(bytes.Length, MaxStringBytes);
        var length = (ushort)count; writer.WriteValueSafe(ref length); if (count > 0) writer.WriteBytesSafe(bytes, count);
    }

    private static string ReadString(FastBufferReader reader)
    {
        // A length above 384, or one longer than the bytes left in the message, throws, and
        // Receive catches the exception and drops the update.
        reader.ReadValueSafe(out ushort length); if (length == 0) return ""; if (length > MaxStringBytes || !reader.TryBeginRead(length)) throw new InvalidOperationException($"Invalid synced string length {length}.");
        var bytes = new byte[length]; reader.ReadBytes(ref bytes, length); return Encoding.UTF8.GetString(bytes);
    }

    private sealed class Entry
    {
        public Entry(SyncedCharacterState state, int revision)
        {
            State = state;
            Revision = revision;
        }

        internal SyncedCharacterState State { get; }
        internal int Revision { get; }
    }
}
