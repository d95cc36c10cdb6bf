// The rules the jobs rest on: character changes, the roster, suits, the carousel, sync messages,
// model healing, respawn restore and the preview's colour key.
using System;
using System.Linq;
using System.Reflection;
using BBPlusStudent.LCIntegration;
using Unity.Collections;
using UnityEngine;
using Xunit;

namespace LethalCharacterSelect.Tests;

/// <summary>
/// Most tests begin with Play.Fresh, which resets the one shared ship, so anything a test changes
/// outside what Fresh resets, such as a suit's IsSpawned or the unlockables list, has to be put
/// back before the test ends.
/// </summary>
public sealed class RuleTests
{
    /// <summary>An add-on's character, not registered, that releases and enters as told.</summary>
    private sealed class Fake
    {
        /// <summary>
        /// Active is what the provider reports through its active check. Releases and Enters decide
        /// whether a request with entering false or true actually flips Active, so setting one to
        /// false makes the fake ignore that kind of request.
        /// </summary>
        internal bool Active, Releases = true, Enters = true;
        internal string Refusal;
        internal readonly CharacterProvider Provider;

        /// <summary>
        /// The id fills both of the first two provider arguments. The request delegate sets Active
        /// to entering only when the matching flag (Enters or Releases) is true.
        /// </summary>
        internal Fake(string id) => Provider = new CharacterProvider(id, id, 0, _ => Active, (_, _) => Refusal,
            (_, entering) => { if (entering ? Enters : Releases) Active = entering; });
    }

    [Fact]
    public void AChangeReleasesThenEntersAndGivesUpAfterFiveSeconds()
    {
        var player = Play.Fresh().Peer;
        var (from, to) = (new Fake("test.from") { Active = true }, new Fake("test.to"));
        // In these assertions, "" marks a change that is settled at once, null one that is still
        // under way, and any other text a failure. A change from a provider to itself settles at
        // once.
        Assert.Equal("", new CharacterChange(player, from.Provider, from.Provider).Start(0f));
        to.Refusal = "Not here.";
        Assert.Equal("Not here.", new CharacterChange(player, from.Provider, to.Provider).Start(0f));
        to.Refusal = null;

        from.Releases = false;
        var change = new CharacterChange(player, from.Provider, to.Provider);
        Assert.Null(change.Start(0f));
        // The timeout counts from the Start at 0: at 4.9 seconds the change is still waiting, and
        // at 5 it gives up with the failing provider's id in the message.
        Assert.Null(change.Advance(4.9f));
        Assert.Equal("test.from did not release control.", change.Advance(5f));

        from.Releases = true;
        to.Enters = false;
        change = new CharacterChange(player, from.Provider, to.Provider);
        Assert.Null(change.Start(0f));
        // The release was already requested inside Start, because from, which now obeys, is
        // inactive before any Advance.
        Assert.False(from.Active);
        Assert.Null(change.Advance(1f));
        // Here from let go but to ignored its enter request, so the failure names the entering
        // provider instead.
        Assert.Equal("test.to did not respond.", change.Advance(5f));

        // Skins of one family switch without a release.
        CharacterSelection.RegisterFamily("test.jacket", "test.skins");
        // Both ids joined to the same family, test.skins, which is what lets the change below
        // settle at once.
        CharacterSelection.RegisterFamily("test.casual", "test.skins");
        var (jacket, casual) = (new Fake("test.jacket") { Active = true, Releases = false }, new Fake("test.casual"));
        // jacket refuses releases, yet the change settles immediately and casual becomes active as
        // well.
        Assert.Equal("", new CharacterChange(player, jacket.Provider, casual.Provider).Start(0f));
        Assert.True(jacket.Active && casual.Active);
    }

    [Fact]
    public void TheRosterListsRackSuitsOnceAndFindsNamesCategoryFirst()
    {
        var ship = Play.Fresh();
        // Re-reads the roster on each call, so the rack edits below show up in the results.
        string[] Suits() => CharacterRoster.Skins(CharacterSelection.EmployeeId).Select(skin => skin.Name).ToArray();
        // The Leon suit is claimed by its add-on and the teleporter is no suit.
        Assert.Equal(new[] { "Default", "Orange suit", "Green suit" }, Suits());
        var copy = new GameObject("Second green").AddComponent<UnlockableSuit>();
        // A second spawned suit with id 2, while rack suit 1 is hidden. The list shows Green once
        // and drops Orange.
        copy.suitID = copy.syncedSuitID.Value = 2;
        copy.IsSpawned = true;
        ship.Rack[1].IsSpawned = false;
        Assert.Equal(new[] { "Default", "Green suit" }, Suits());
        // Put back here because Fresh does not reset IsSpawned on the shared rack.
        ship.Rack[1].IsSpawned = true;

        var unlockables = ship.Round.unlockablesList.unlockables;
        // The double space and the capital S still clash with the rack's Orange suit once the copy
        // carries this id, so "orange suit" counts as ambiguous.
        unlockables.Add(new UnlockableItem { unlockableName = "Orange  Suit" });
        copy.suitID = copy.syncedSuitID.Value = unlockables.Count - 1;
        try
        {
            // The delegate gives the remembered skin for a category. Here nothing is remembered.
            Assert.False(CharacterRoster.TryFind("orange suit", ship.Local, _ => "", out _, out _, out var error));
            Assert.Equal("More than one character or suit is named 'orange suit'. Type SELECT CHARACTER to pick one.", error);
        }
        finally
        {
            // Cleanup sits in finally so that a failed assertion cannot leave the extra suit or
            // unlockable on the shared ship.
            UnityEngine.Object.Destroy(copy.gameObject);
            unlockables.RemoveAt(unlockables.Count - 1);
        }

        // A category name picks the remembered skin; a skin name is found in its category.
        Assert.True(CharacterRoster.TryFind("LEON", ship.Local, _ => "re4.leon.casual", out var choice, out var category, out _));
        Assert.Equal(("Casual Leon", CharacterSelection.LeonId), (choice.Name, category));
        Assert.True(CharacterRoster.TryFind("green suit", ship.Local, _ => "", out choice, out category, out _));
        Assert.Equal((2, CharacterSelection.EmployeeId), (choice.Suit, category));
        // A category name with nothing remembered resolves to that category's Student skin.
        Assert.True(CharacterRoster.TryFind("Baldi's Basics +", ship.Local, _ => "", out choice, out _, out _));
        Assert.Equal("Student", choice.Name);
    }

    [Fact]
    public void ThePreferredSkinIsTheRememberedThenTheActiveThenTheFirst()
    {
        var ship = Play.Fresh();
        var skins = CharacterRoster.Skins(CharacterSelection.EmployeeId);
        ship.Rack[2].SwitchSuitToThis(ship.Local);
        // The remembered name wins over the suit being worn: Orange is index 1 although suit 2 is
        // on. An unknown remembered name falls back to the worn suit, index 2, and Leon with
        // nothing remembered or worn gives the first skin.
        Assert.Equal(1, CharacterRoster.PreferredSkin(skins, ship.Local, "Orange suit"));
        Assert.Equal(2, CharacterRoster.PreferredSkin(skins, ship.Local, "Gone suit"));
        Assert.Equal(0, CharacterRoster.PreferredSkin(CharacterRoster.Skins(CharacterSelection.LeonId), ship.Local, null));
    }

    [Fact]
    public void ASyncedSuitResolvesByNameFirstThenById()
    {
        Play.Fresh();
        // The name is matched regardless of case and overrides id 1. An unknown or empty name
        // leaves the id as sent.
        Assert.Equal(2, SuitResolver.ResolveEmployeeSuitId(1, "GREEN SUIT"));
        Assert.Equal(1, SuitResolver.ResolveEmployeeSuitId(1, "Lost suit"));
        Assert.Equal(1, SuitResolver.ResolveEmployeeSuitId(1, ""));
        // The Leon suit is claimed, and the teleporter is no suit.
        Assert.Equal(-1, SuitResolver.ResolveEmployeeSuitId(3, null));
        Assert.Equal(-1, SuitResolver.ResolveEmployeeSuitId(4, "Teleporter"));
    }

    [Fact]
    public void LeonInAnEmployeeSuitIsAnOutfitThatKeepsTheBody()
    {
        var ship = Play.Fresh();
        var leon = CharacterSelection.Registered.Single(provider => provider.Id == CharacterSelection.LeonId);
        var state = SyncedCharacterState.Capture(ship.Local, leon);
        // With suit 0 on, Leon is not the active character, so the capture records the employee
        // with its suit.
        Assert.Equal(("lc.employee", false, 0, "Default"), (state.CharacterId, state.SuppressEmployeeModel, state.SuitId, state.SuitName));
        UnlockableSuit.SwitchSuitForPlayer(ship.Local, 3);
        state = SyncedCharacterState.Capture(ship.Local, leon);
        // Wearing suit 3, the capture reports Leon as both character and category, hides the
        // employee model, and carries no employee suit, so SuitId is -1.
        Assert.Equal((CharacterSelection.LeonId, CharacterSelection.LeonId, true, -1), (state.CharacterId, state.CategoryId, state.SuppressEmployeeModel, state.SuitId));
    }

    [Fact]
    public void TheCarouselWrapsBothWays()
    {
        // -1 wraps to 3 and 9 wraps to 1 (9 mod 4) for four entries.
        Assert.Equal(3, CarouselIndex.Wrap(-1, 4));
        Assert.Equal(1, CarouselIndex.Wrap(9, 4));
        // Distance is the signed shortest step from position to index across the wrap: 0 − 3.5
        // becomes +0.5, and 3 − 0 becomes −1.
        Assert.Equal(0.5f, CarouselIndex.Distance(0, 3.5f, 4));
        Assert.Equal(-1f, CarouselIndex.Distance(3, 0f, 4));
    }

    [Fact]
    public void BadSyncMessagesAreDroppedAndBlankIdsMeanTheEmployee()
    {
        var ship = Play.Fresh();
        // Disposed when the test ends, which shuts down the peer's network and destroys it.
        using var peer = new Peer(ship);
        // Suit 5000 is out of range, and this message leaves no state behind, as the check after
        // the log line shows.
        peer.Send(CharacterSelection.EmployeeId, 5000);
        // Declares 385 bytes for an 11-byte suit name, so the host's length check rejects the
        // message.
        peer.Send(CharacterSelection.EmployeeId, 1, "Orange suit", length: 385);
        // Messages are handled in order, so the first was handled when the second is refused.
        ship.Until(() => Play.Logged("Ignored invalid character sync message: Invalid synced string length 385."));
        Assert.False(CharacterSync.TryGetState(peer.Id, out _, out _));
        // An empty character id is stored as the employee.
        peer.Send("", 2, "Green suit");
        ship.Until(() => CharacterSync.TryGetState(peer.Id, out _, out _));
        CharacterSync.TryGetState(peer.Id, out var state, out _);
        Assert.Equal((CharacterSelection.EmployeeId, 2), (state.CharacterId, state.SuitId));
        // Asked for a snapshot, the host sends the entries of the others.
        peer.Received.Clear();
        peer.RequestSnapshot();
        ship.Until(() => peer.Received.Count > 0);
        // Only the host, client 0, as the employee in suit 0. The peer decodes just the first
        // string of each entry.
        Assert.Equal(new[] { (0UL, CharacterSelection.EmployeeId, 0) }, peer.Received);
    }

    [Fact]
    public void ABodyLeftForcedOffIsHealedOnlyForPlayersOnceHidden()
    {
        var ship = Play.Fresh();
        var peer = ship.Peer;
        peer.isPlayerControlled = true;
        peer.thisPlayerModel.forceRenderingOff = true;
        ship.Frames(2);
        // A plain player left forced off is not healed.
        Assert.True(peer.thisPlayerModel.forceRenderingOff);
        StudentMode.SetStudent(peer, true);
        ship.Frames(2);
        StudentMode.SetStudent(peer, false);
        // After the student mode has hidden this player once, a later forced-off body is cleared
        // within two frames.
        ship.Frames(25);
        peer.thisPlayerModel.forceRenderingOff = true;
        ship.Frames(2);
        Assert.False(peer.thisPlayerModel.forceRenderingOff);
    }

    [Fact]
    public void ARestoreWaitsWhileBlockedAndAMissingProviderFailsOnce()
    {
        var player = Play.Fresh().Local;
        var restore = new RespawnRestore();
        restore.RecordSelection(CharacterSelection.StudentId, CharacterSelection.StudentId);
        // A recorded non-employee selection keeps the employee model suppressed while the player
        // is dead.
        restore.ObserveDead(player);
        Assert.True(restore.SuppressesEmployeeWhileDeadOrRestoring);
        restore.ObserveAlive(player, true, false, 0f);
        // Half a second after coming alive the restore is still settling. At 2 seconds it waits
        // while blocked and starts once unblocked.
        Assert.Equal(RestoreDecision.Settling, restore.EvaluateRestore(player, false, 0.5f, out _, out _, out _));
        Assert.Equal(RestoreDecision.Blocked, restore.EvaluateRestore(player, true, 2f, out _, out _, out _));
        Assert.Equal(RestoreDecision.Start, restore.EvaluateRestore(player, false, 2f, out var choice, out var category, out _));
        Assert.Equal((CharacterSelection.StudentId, CharacterSelection.StudentId), (choice.Id, category));
        // A restore starts only once. The next evaluation returns None.
        Assert.Equal(RestoreDecision.None, restore.EvaluateRestore(player, false, 3f, out _, out _, out _));

        restore.RecordSelection("test.missing", "test.missing");
        restore.ArmRestore(0f);
        // A provider that is not installed is waited for at 5 seconds and reported failed by 11,
        // with its id in the reason. Later calls return None, so the failure is reported only
        // once.
        Assert.Equal(RestoreDecision.AwaitingProvider, restore.EvaluateRestore(player, false, 5f, out _, out _, out _));
        Assert.Equal(RestoreDecision.Failed, restore.EvaluateRestore(player, false, 11f, out _, out _, out var reason));
        Assert.Equal("test.missing is not installed.", reason);
        Assert.Equal(RestoreDecision.None, restore.EvaluateRestore(player, false, 12f, out _, out _, out _));

        // The employee is restored by nobody while dead: the vanilla body stays.
        restore.RecordSelection(CharacterSelection.EmployeeId, "Default");
        restore.ObserveDead(player);
        // With the employee recorded, nothing is suppressed while dead.
        Assert.False(restore.SuppressesEmployeeWhileDeadOrRestoring);
    }

    [Fact]
    public void ThePreviewKeysOutTheBackgroundUnlessTheFrameHasItsOwnAlpha()
    {
        var camera = new GameObject("Preview test camera").AddComponent<Camera>();
        var surface = new CharacterPreviewSurface(camera);
        // Upload is private, so it is reached by reflection to feed a raw frame straight to the
        // surface.
        var upload = typeof(CharacterPreviewSurface).GetMethod("Upload", BindingFlags.NonPublic | BindingFlags.Instance);
        Color32[] Show(Color32[] frame)
        {
            upload.Invoke(surface, new object[] { new NativeArray<Color32>(frame) });
            var shown = ((Texture2D)surface.Draw(false)).GetRawTextureData<Color32>();
            return new[] { shown[0], shown[16] };
        }
        try
        {
            var frame = Enumerable.Repeat(new Color32(255, 0, 255, 255), 1090 * 400).ToArray();
            // Near-magenta still counts as background and is keyed to alpha 0. Meanwhile pixel
            // 16's own alpha of 40 is replaced by 255 because the frame is otherwise opaque.
            frame[0] = new Color32(252, 3, 254, 255);
            frame[16] = new Color32(10, 200, 30, 40);
            var shown = Show(frame);
            Assert.Equal((0, 255), (shown[0].a, shown[1].a));
            // Clearing the frame makes every pixel transparent, so the frame now carries its own
            // alpha and pixel 16 keeps its 40.
            Array.Clear(frame);
            frame[16] = new Color32(10, 200, 30, 40);
            Assert.Equal(40, Show(frame)[1].a);
        }
        finally
        {
            // Released in finally so a failed assertion cannot leave the surface or its camera
            // behind.
            surface.Dispose();
            UnityEngine.Object.Destroy(camera.gameObject);
        }
    }
}
