// One short test a job, run as a player plays: keys, terminal lines and frames on the example ship.
using System.IO;
using System.Linq;
using BBPlusStudent.LCIntegration;
using HarmonyLib;
using LethalCharacterSelect.Example;
using ModelReplacement;
using RE4Leon;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace LethalCharacterSelect.Tests;

/// <summary>
/// Each test starts from Play.Fresh() and drives the example ship only through key presses,
/// terminal submissions and frame or time steps, then checks the selector's public state, the log
/// and the player objects.
/// </summary>
public sealed class JobTests
{
    /// <summary>
    /// F6 is pressed first, so the keys that follow act inside the menu; with no keys it only opens
    /// the menu. If the menu is already open, this F6 closes it instead, because the key toggles.
    /// </summary>
    private static void Menu(Ship ship, params Key[] keys)
    {
        ship.Press(Key.F6);
        foreach (var key in keys) ship.Press(key);
    }

    /// <summary>The name the menu shows, beside its prompt.</summary>
    private static string Title(Ship ship) => ship.Overlay().Single(text => text != "ENTER / E");

    /// <summary>
    /// Checks three things: the two start log lines, the config entries (each key only, with any
    /// value after it) and the methods patched under the plugin's Harmony id.
    /// </summary>
    [Fact]
    public void LoadBindsSettingsAndHooksTheGame()
    {
        Play.Fresh();
        Assert.Contains(Play.StartLog, line => line.Contains("Character selector hooked into LC player and round updates. Open key: F6."));
        Assert.Contains(Play.StartLog, line => line.Contains("ModelReplacementAPI compatibility enabled for multiplayer character models."));
        var config = File.ReadAllText(Path.Combine(Play.ConfigPath, "lethal.characterselect.cfg"));
        foreach (var entry in new[] { "OpenCharacterSelect = F6", "Employee = ", "Baldi = ", "Leon = " }) Assert.Contains(entry, config);
        // Only patches whose owners include CharacterSelection.PluginId count, so patches made by
        // other add-ons neither help nor hurt; each is named as Type.Method to match the list
        // below.
        var hooked = Harmony.GetAllPatchedMethods()
            .Where(method => Harmony.GetPatchInfo(method).Owners.Contains(CharacterSelection.PluginId))
            .Select(method => method.DeclaringType.Name + "." + method.Name).ToArray();
        // xUnit's Assert.Subset takes the superset first, so every listed method must be hooked,
        // while any extra hooks still pass.
        Assert.Subset(hooked.ToHashSet(), new[]
        {
            "Terminal.ParsePlayerSentence", "Terminal.OnSubmit", "Terminal.PressESC", "PlayerControllerB.OpenMenu_performed",
            "PlayerControllerB.Update", "PlayerControllerB.LateUpdate", "PlayerControllerB.KillPlayer", "PlayerControllerB.PlayerLookInput",
            "PlayerControllerB.Jump_performed", "PlayerControllerB.Crouch_performed", "PlayerControllerB.Interact_performed",
            "StartOfRound.Update", "StartOfRound.ReviveDeadPlayers", "StartOfRound.ResetShipFurniture", "UnlockableSuit.SwitchSuitToThis"
        }.ToHashSet());
    }

    [Fact]
    public void TheKeyOpensTheMenuInTheShipAndEscapeClosesIt()
    {
        var ship = Play.Fresh();
        // Before the menu is opened, the overlay shows the hint with the bound key.
        Assert.Contains(ship.Overlay(), text => text.StartsWith("Press [F6] while in the ship"));
        ship.Press(Key.F6);
        Assert.True(CharacterSelection.MenuOpen);
        // The texts are sorted ordinally so their on-screen order does not matter; "ENTER / E"
        // sorts first because 'N' (0x4E) is below 'm' (0x6D). Only the prompt and the first
        // category, Employee, are shown.
        Assert.Equal(new[] { "ENTER / E", "Employee" }, ship.Overlay().Order(System.StringComparer.Ordinal));
        ship.Press(Key.Escape);
        Assert.False(CharacterSelection.MenuOpen);
        // The Escape that closes the menu does not also open the game's pause menu.
        Assert.False(ship.Local.quickMenuManager.isMenuOpen);
        // The first press opens the menu and the second shuts it, so F6 toggles.
        ship.Press(Key.F6);
        ship.Press(Key.F6);
        Assert.False(CharacterSelection.MenuOpen);
    }

    [Fact]
    public void TheKeyExplainsWhyTheMenuStaysShut()
    {
        var ship = Play.Fresh();
        var local = ship.Local;
        // Each case sets one blocking flag, presses F6, expects the menu to stay shut with that
        // case's notice logged, then clears the flag so the next case is refused only for its own
        // reason.
        void Refused(string notice, System.Action cause, System.Action undo)
        {
            cause();
            ship.Press(Key.F6);
            Assert.False(CharacterSelection.MenuOpen);
            Assert.True(Play.Logged(notice), notice);
            undo();
        }
        Refused("Return to the ship to open character select.", () => local.isInHangarShipRoom = false, () => local.isInHangarShipRoom = true);
        // LeonPlugin.MenuOpen is the condition that the Leon add-on registers as the "re4.menu"
        // blocker.
        Refused("Close the current mod menu or return to LC to select a character.", () => LeonPlugin.MenuOpen = true, () => LeonPlugin.MenuOpen = false);
        Refused("Close the terminal, chat, or game menu to select a character.", () => local.isTypingChat = true, () => local.isTypingChat = false);
        Refused("Finish the current interaction to select a character.", () => local.isClimbingLadder = true, () => local.isClimbingLadder = false);
        Refused("Open an LC save and take control of your player to switch characters.", () => local.isPlayerControlled = false, () => local.isPlayerControlled = true);
        // An add-on's menu opening closes the character menu.
        ship.Press(Key.F6);
        // The menu is open again at this point, because every flag above was undone.
        LeonPlugin.MenuOpen = true;
        // MenuOpen is a plain auto-property, so setting it notifies nothing; the menu can only
        // close when the blocker is checked during a frame.
        ship.Frames();
        Assert.False(CharacterSelection.MenuOpen);
    }

    [Fact]
    public void BrowsingAndConfirmingEntersTheSkinAndSavesIt()
    {
        var ship = Play.Fresh();
        // From Employee, two steps down reach Leon, with Student between them (orders 10 and 20).
        Menu(ship, Key.DownArrow, Key.DownArrow);
        Assert.Equal("Leon", Title(ship));
        // Movement is held while the menu is open.
        ship.Press(Key.Space);
        // A jump pressed while the menu is open must not start a jump.
        Assert.False(ship.Local.isJumping);
        // E enters the Leon category's skin list, which starts on Jacket Leon; D moves to the next
        // skin, Casual Leon (re4.leon.casual).
        ship.Press(Key.E);
        Assert.Equal("Jacket Leon", Title(ship));
        ship.Press(Key.D);
        Assert.Equal("Casual Leon", Title(ship));
        ship.Press(Key.Enter);
        Assert.False(CharacterSelection.MenuOpen);
        Assert.Equal("re4.leon.casual", CharacterSelection.CurrentCharacter(ship.Local));
        Assert.True(Play.Logged("Casual Leon active"));
        // The choice is saved under the Leon setting, one of the config keys checked at load.
        Assert.Equal("re4.leon.casual", ship.Skin("Leon"));
        // Esc in a skin list goes back to the categories, with Leon still highlighted.
        Menu(ship, Key.Enter, Key.Escape);
        Assert.Equal("Leon", Title(ship));
    }

    [Fact]
    public void SwitchingReleasesTheOldCharacterBeforeEnteringTheNew()
    {
        var ship = Play.Fresh();
        // Down twice, Enter into Leon's list, Enter to confirm its first skin. StartsWith is used
        // because both Leon ids begin with LeonId.
        Menu(ship, Key.DownArrow, Key.DownArrow, Key.Enter, Key.Enter);
        Assert.StartsWith(CharacterSelection.LeonId, CharacterSelection.CurrentCharacter(ship.Local));
        // Up from Leon highlights Student. The switch takes a couple of frames to finish.
        Menu(ship, Key.UpArrow, Key.Enter, Key.Enter);
        ship.Frames(2);
        Assert.Equal(CharacterSelection.StudentId, CharacterSelection.CurrentCharacter(ship.Local));
        // Leaving Leon destroys the "Leon" children and gives back suit 0, the suit worn before
        // Leon.
        Assert.DoesNotContain(ship.Local.GetComponentsInChildren<Transform>(true), part => part.name.StartsWith("Leon"));
        Assert.Equal(0, ship.Local.currentSuitID);
        Assert.True(Play.Logged("Student active"));
        // The student choice is saved under the Baldi setting.
        Assert.Equal(CharacterSelection.StudentId, ship.Skin("Baldi"));
    }

    [Fact]
    public void TheTerminalSelectsByNameOrOpensTheMenuOverItself()
    {
        var ship = Play.Fresh();
        var terminal = ship.Terminal;
        terminal.BeginUsingTerminal(ship.Local);
        // Extra spaces, quotes and mixed case still match the skin named Jacket Leon.
        Assert.Equal("Selecting Jacket Leon...", ship.Submit("select  \"jacket LEON\""));
        // The terminal closes by itself a few frames after the selection.
        ship.Frames(3);
        Assert.False(terminal.terminalInUse);
        Assert.Equal(CharacterSelection.LeonId, CharacterSelection.CurrentCharacter(ship.Local));

        terminal.BeginUsingTerminal(ship.Local);
        Assert.Equal("Opening character select...", ship.Submit("select character"));
        ship.Frames(2);
        Assert.True(CharacterSelection.MenuOpen);
        // Enter and Escape go to the menu, not to the terminal under it.
        terminal.Type("x");
        ship.Press(Key.Enter);
        Assert.Equal(1, terminal.textAdded);
        Assert.Equal("Jacket Leon", Title(ship));
        // The first Escape goes back to the categories and the second closes the menu, leaving the
        // terminal open beneath it.
        ship.Press(Key.Escape);
        ship.Press(Key.Escape);
        Assert.False(CharacterSelection.MenuOpen);
        Assert.True(terminal.terminalInUse);
        terminal.QuitTerminal();
        terminal.BeginUsingTerminal(ship.Local);

        Assert.Equal("No available character or suit named 'nobody'. Type SELECT CHARACTER to browse.", ship.Submit("select nobody"));
        Assert.StartsWith("Type SELECT CHARACTER to browse", ship.Submit("select"));
        // A word that only begins with "select" is not taken as the command and gets the game's
        // own parser reply.
        Assert.EndsWith("selection\n[There was no action supplied with the word.]", ship.Submit("selection"));
    }

    [Fact]
    public void TheHostRelaysStatesAndGivesLateJoinersASnapshot()
    {
        var ship = Play.Fresh();
        // Received holds (player id, character id, suit id) tuples, with -1 meaning no suit; 0 is
        // the host's own player.
        using var first = new Peer(ship);
        Menu(ship, Key.DownArrow, Key.Enter, Key.Enter);
        ship.Until(() => first.Received.Contains((0UL, CharacterSelection.StudentId, -1)));

        // The client sends Employee with suit 2, and the host applies both to that client's
        // player.
        first.Send(CharacterSelection.EmployeeId, 2, "Green suit");
        ship.Until(() => ship.Peer.currentSuitID == 2);
        Assert.Equal(CharacterSelection.EmployeeId, CharacterSelection.CurrentCharacter(ship.Peer));

        using var late = new Peer(ship);
        // A late joiner receives the states already held for both the client and the host, with
        // nothing sent again.
        ship.Until(() => late.Received.Contains((first.Id, CharacterSelection.EmployeeId, 2)));
        Assert.Contains((0UL, CharacterSelection.StudentId, -1), late.Received);
        // The host forwards a client's update to the other clients.
        first.Send(CharacterSelection.LeonId, -1);
        ship.Until(() => late.Received.Contains((first.Id, CharacterSelection.LeonId, -1)));
        // A student who leaves does not leave the next player in that slot without a body.
        late.Send(CharacterSelection.StudentId, -1);
        ship.Until(() => ship.Peer.thisPlayerModel.forceRenderingOff);
        late.Dispose();
        first.Dispose();
        ship.Until(() => !CharacterSync.TryGetState(first.Id, out _, out _) && !CharacterSync.TryGetState(late.Id, out _, out _));
        using var next = new Peer(ship);
        ship.Until(() => !ship.Peer.thisPlayerModel.forceRenderingOff);
    }

    /// <summary>
    /// BodyReplacementBase is abstract, so a concrete subclass is needed for AddComponent.
    /// </summary>
    private sealed class SuitBody : BodyReplacementBase { }

    [Fact]
    public void ACharacterHidesTheBodyExtrasAndReplacementUntilTheEmployeeIsBack()
    {
        var ship = Play.Fresh();
        var local = ship.Local;
        ModelReplacementAPI.SetPlayerModelReplacement(local, typeof(SuitBody));
        var hat = ship.Cosmetic(local, "Top hat").GetComponent<Renderer>();
        // LevelSticker is the player's badge child; hiding it counts when the badge is either
        // disabled or force-hidden.
        var badge = local.transform.Find("LevelSticker").GetComponent<Renderer>();
        ship.Frames(2);
        Menu(ship, Key.DownArrow, Key.Enter, Key.Enter);
        // Half a second gives the selector time to remove the replacement and hide the hat, the
        // body, the arms and the badge.
        ship.Seconds(0.5f);
        Assert.Null(local.GetComponent<BodyReplacementBase>());
        Assert.True(hat.forceRenderingOff);
        Assert.True(local.thisPlayerModel.forceRenderingOff && local.thisPlayerModelArms.forceRenderingOff);
        Assert.True(!badge.enabled || badge.forceRenderingOff);

        // Up from Student goes back to Employee.
        Menu(ship, Key.UpArrow, Key.Enter, Key.Enter);
        ship.Seconds(0.5f);
        Assert.Equal(CharacterSelection.EmployeeId, CharacterSelection.CurrentCharacter(local));
        Assert.False(hat.forceRenderingOff || local.thisPlayerModel.forceRenderingOff || badge.forceRenderingOff);
        // On return the badge must be enabled again, not merely unhidden.
        Assert.True(badge.enabled);

        // A remote player showing the student is suppressed too.
        ship.Peer.isPlayerControlled = true;
        StudentMode.SetStudent(ship.Peer, true);
        ship.Frames(2);
        Assert.True(PlayerModelSync.ShouldSuppressEmployeeModel(ship.Peer));
        Assert.True(ship.Peer.thisPlayerModel.forceRenderingOff);
    }

    [Fact]
    public void TheLastCharacterComesBackAfterDeathUnlessAnotherIsChosen()
    {
        var ship = Play.Fresh();
        var local = ship.Local;
        Menu(ship, Key.DownArrow, Key.Enter, Key.Enter);
        // On death the Student add-on removes the student object, yet the employee model stays
        // suppressed.
        local.KillPlayer(Vector3.zero);
        ship.Frames(2);
        Assert.False(StudentMode.IsStudent(local));
        Assert.True(PlayerModelSync.ShouldSuppressEmployeeModel(local));
        ship.Round.ReviveDeadPlayers();
        // After the revive, the selector re-enters the last character within 1.2 seconds and logs
        // it.
        ship.Seconds(1.2f);
        Assert.True(Play.Logged("Respawned as Student"));
        Assert.True(StudentMode.IsStudent(local));

        local.KillPlayer(Vector3.zero);
        ship.Frames(2);
        ship.Round.ReviveDeadPlayers();
        ship.Frames();
        // Leon is chosen right after the second revive. The single "Respawned as" line then proves
        // that this choice replaced the pending respawn as Student.
        Menu(ship, Key.DownArrow, Key.DownArrow, Key.Enter, Key.Enter);
        ship.Seconds(1.5f);
        Assert.StartsWith(CharacterSelection.LeonId, CharacterSelection.CurrentCharacter(local));
        Assert.False(StudentMode.IsStudent(local));
        Assert.Single(Play.Log, line => line.Contains("Respawned as"));
    }

    [Fact]
    public void ARackSuitIsPublishedAndBroughtBackAfterAShipReset()
    {
        var ship = Play.Fresh();
        // Rack slot 2 is the Green suit, as the published state shows.
        ship.Rack[2].SwitchSuitToThis(ship.Local);
        ship.Frames();
        Assert.True(CharacterSync.TryGetState(0, out var state, out _));
        Assert.Equal((2, "Green suit"), (state.SuitId, state.SuitName));
        // The ship reset puts the player back in suit 0 at once; within 1.2 seconds the published
        // suit 2 is worn again.
        ship.Round.ResetShipFurniture();
        Assert.Equal(0, ship.Local.currentSuitID);
        ship.Seconds(1.2f);
        Assert.Equal(2, ship.Local.currentSuitID);
        Assert.True(Play.Logged("Respawned as Green suit"));
    }

    /// <summary>
    /// The provider and exclusion below read these fields on every call, so flipping them changes
    /// the results without registering again.
    /// </summary>
    private static bool ghostShown, greenClaimed;

    [Fact]
    public void AnAddOnOffersItsCharacterThroughThePublicApi()
    {
        var ship = Play.Fresh();
        // Ghost's order of 30 is above Leon's 20.
        CharacterSelection.Register(new CharacterProvider("test.ghost", "Ghost", 30, _ => ghostShown, (_, _) => null, (_, entering) => ghostShown = entering));
        CharacterSelection.RegisterEmployeeSuitExclusion(id => greenClaimed && id == 2);
        // Reusing a built-in id throws. The student id is taken as well, since the Student add-on
        // registered it at load.
        Assert.Throws<System.ArgumentException>(() => CharacterSelection.Register(
            new CharacterProvider(CharacterSelection.EmployeeId, "Employee", 0, _ => false, (_, _) => null, (_, _) => { })));
        Assert.Throws<System.ArgumentException>(() => CharacterSelection.Register(
            new CharacterProvider(CharacterSelection.StudentId, "Student", 0, _ => false, (_, _) => null, (_, _) => { })));

        // Leon is selected first so that Ghost and Leon can be active at the same time.
        Menu(ship, Key.DownArrow, Key.DownArrow, Key.Enter, Key.Enter);
        ghostShown = true;
        // The provider with the highest order wins while several are active.
        Assert.Equal("test.ghost", CharacterSelection.CurrentCharacter(ship.Local));
        ghostShown = false;
        Assert.StartsWith(CharacterSelection.LeonId, CharacterSelection.CurrentCharacter(ship.Local));

        greenClaimed = true;
        // The exclusion is asked on every call, so suit 2 (Green suit) disappears from the
        // Employee skins only while greenClaimed is true.
        Assert.DoesNotContain("Green suit", CharacterRoster.Skins(CharacterSelection.EmployeeId).Select(skin => skin.Name));
        greenClaimed = false;
        Assert.Contains("Green suit", CharacterRoster.Skins(CharacterSelection.EmployeeId).Select(skin => skin.Name));
    }

    [Fact]
    public void TheMenuShowsAPreviewStageOfTheChoicesUntilItCloses()
    {
        var ship = Play.Fresh();
        Menu(ship);
        ship.Frames(5);
        // Exactly one stage must exist after a few frames.
        var stage = Object.FindObjectsOfType<Transform>().Single(part => part.name == "Character Select Preview Stage");
        var slots = stage.GetComponentsInChildren<Transform>().Select(part => part.name).ToArray();
        // The stage must hold the carousel camera and one child named after each character id;
        // extra children still pass.
        Assert.Subset(slots.ToHashSet(), new[] { "Carousel Camera", "lc.employee", "bbplus.student", "re4.leon" }.ToHashSet());
        // Exactly one RawImage exists, and it must already show a rendered texture.
        var image = Object.FindObjectsOfType<UnityEngine.UI.RawImage>().Single();
        Assert.NotNull(image.texture);
        Assert.Single(Object.FindObjectsOfType<CharacterSelectorFade>());
        // Escape and one frame must destroy both the stage and the image.
        ship.Press(Key.Escape);
        ship.Frames();
        Assert.DoesNotContain(Object.FindObjectsOfType<Transform>(), part => part.name == "Character Select Preview Stage");
        Assert.Empty(Object.FindObjectsOfType<UnityEngine.UI.RawImage>());
    }
}
