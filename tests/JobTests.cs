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

public sealed class JobTests
{
    private static void Menu(Ship ship, params Key[] keys)
    {
        ship.Press(Key.F6);
        foreach (var key in keys) ship.Press(key);
    }

    /// <summary>The name the menu shows, beside its prompt.</summary>
    private static string Title(Ship ship) => ship.Overlay().Single(text => text != "ENTER / E");

    [Fact]
    public void LoadBindsSettingsAndHooksTheGame()
    {
        Play.Fresh();
        Assert.Contains(Play.StartLog, line => line.Contains("Character selector hooked into LC player and round updates. Open key: F6."));
        Assert.Contains(Play.StartLog, line => line.Contains("ModelReplacementAPI compatibility enabled for multiplayer character models."));
        var config = File.ReadAllText(Path.Combine(Play.ConfigPath, "lethal.characterselect.cfg"));
        foreach (var entry in new[] { "OpenCharacterSelect = F6", "Employee = ", "Baldi = ", "Leon = " }) Assert.Contains(entry, config);
        var hooked = Harmony.GetAllPatchedMethods()
            .Where(method => Harmony.GetPatchInfo(method).Owners.Contains(CharacterSelection.PluginId))
            .Select(method => method.DeclaringType.Name + "." + method.Name).ToArray();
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
        Assert.Contains(ship.Overlay(), text => text.StartsWith("Press [F6] while in the ship"));
        ship.Press(Key.F6);
        Assert.True(CharacterSelection.MenuOpen);
        Assert.Equal(new[] { "ENTER / E", "Employee" }, ship.Overlay().Order(System.StringComparer.Ordinal));
        ship.Press(Key.Escape);
        Assert.False(CharacterSelection.MenuOpen);
        // The Escape that closes the menu does not also open the game's pause menu.
        Assert.False(ship.Local.quickMenuManager.isMenuOpen);
        ship.Press(Key.F6);
        ship.Press(Key.F6);
        Assert.False(CharacterSelection.MenuOpen);
    }

    [Fact]
    public void TheKeyExplainsWhyTheMenuStaysShut()
    {
        var ship = Play.Fresh();
        var local = ship.Local;
        void Refused(string notice, System.Action cause, System.Action undo)
        {
            cause();
            ship.Press(Key.F6);
            Assert.False(CharacterSelection.MenuOpen);
            Assert.True(Play.Logged(notice), notice);
            undo();
        }
        Refused("Return to the ship to open character select.", () => local.isInHangarShipRoom = false, () => local.isInHangarShipRoom = true);
        Refused("Close the current mod menu or return to LC to select a character.", () => LeonPlugin.MenuOpen = true, () => LeonPlugin.MenuOpen = false);
        Refused("Close the terminal, chat, or game menu to select a character.", () => local.isTypingChat = true, () => local.isTypingChat = false);
        Refused("Finish the current interaction to select a character.", () => local.isClimbingLadder = true, () => local.isClimbingLadder = false);
        Refused("Open an LC save and take control of your player to switch characters.", () => local.isPlayerControlled = false, () => local.isPlayerControlled = true);
        // An add-on's menu opening closes the character menu.
        ship.Press(Key.F6);
        LeonPlugin.MenuOpen = true;
        ship.Frames();
        Assert.False(CharacterSelection.MenuOpen);
    }

    [Fact]
    public void BrowsingAndConfirmingEntersTheSkinAndSavesIt()
    {
        var ship = Play.Fresh();
        Menu(ship, Key.DownArrow, Key.DownArrow);
        Assert.Equal("Leon", Title(ship));
        // Movement is held while the menu is open.
        ship.Press(Key.Space);
        Assert.False(ship.Local.isJumping);
        ship.Press(Key.E);
        Assert.Equal("Jacket Leon", Title(ship));
        ship.Press(Key.D);
        Assert.Equal("Casual Leon", Title(ship));
        ship.Press(Key.Enter);
        Assert.False(CharacterSelection.MenuOpen);
        Assert.Equal("re4.leon.casual", CharacterSelection.CurrentCharacter(ship.Local));
        Assert.True(Play.Logged("Casual Leon active"));
        Assert.Equal("re4.leon.casual", ship.Skin("Leon"));
        // Esc in a skin list goes back to the categories, with Leon still highlighted.
        Menu(ship, Key.Enter, Key.Escape);
        Assert.Equal("Leon", Title(ship));
    }

    [Fact]
    public void SwitchingReleasesTheOldCharacterBeforeEnteringTheNew()
    {
        var ship = Play.Fresh();
        Menu(ship, Key.DownArrow, Key.DownArrow, Key.Enter, Key.Enter);
        Assert.StartsWith(CharacterSelection.LeonId, CharacterSelection.CurrentCharacter(ship.Local));
        Menu(ship, Key.UpArrow, Key.Enter, Key.Enter);
        ship.Frames(2);
        Assert.Equal(CharacterSelection.StudentId, CharacterSelection.CurrentCharacter(ship.Local));
        Assert.DoesNotContain(ship.Local.GetComponentsInChildren<Transform>(true), part => part.name.StartsWith("Leon"));
        Assert.Equal(0, ship.Local.currentSuitID);
        Assert.True(Play.Logged("Student active"));
        Assert.Equal(CharacterSelection.StudentId, ship.Skin("Baldi"));
    }
}
