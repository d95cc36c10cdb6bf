/*
 * The start: loads the plug-in into a ship (see Ship) and takes typed commands, one per line, as a
 * player would act. Options: --config DIR (where the .cfg file lives), --host [PORT] (listen for a
 * second copy), --join [ADDRESS:PORT] (join a copy started with --host).
 */
using System;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using LethalCharacterSelect;
using LethalCharacterSelect.Example;
using ModelReplacement;
using RE4Leon;
using UnityEngine;
using UnityEngine.InputSystem;

// Returns null when the flag is absent, the next argument when one follows that does not start
// with "--", and the fallback otherwise: "--host" alone gives "7777", "--host 9000" gives "9000",
// and "--host --config x" gives "7777".
string Option(string name, string fallback)
{
    var at = Array.IndexOf(args, name);
    return at < 0 ? null : at + 1 < args.Length && !args[at + 1].StartsWith("--") ? args[at + 1] : fallback;
}

// Without --config, the .cfg files are kept in a config folder next to the program.
var config = Option("--config", null) ?? Path.Combine(AppContext.BaseDirectory, "config");
var join = Option("--join", "127.0.0.1:7777");
var host = Option("--host", "7777");
var ship = join != null
    ? new Ship(config, true, join.Split(':')[0], int.Parse(join.Split(':')[1]))
    : new Ship(config, port: host != null ? int.Parse(host) : null);
Console.WriteLine(join != null ? $"Joined {join} as a client." : host != null ? $"Hosting on 127.0.0.1:{ship.Network.Port}." : "Hosting.");
Console.WriteLine("Commands: key NAME, frames N, terminal, quit, leave, enter, kill, revive, reset, suit N, block, unblock, chat, body, cosmetic NAME, status, exit.");
// One frame runs before the first overlay check, so the overlay is read after the plug-ins have
// had a frame.
ship.Frames();
// Holds the last overlay that was printed. Because it starts empty, an overlay that is hidden from
// the start prints nothing until it first shows.
var overlay = "";
ShowOverlay();
string line;
// Input is trimmed before the test, so " exit " stops the loop, but "EXIT" reaches the switch and
// is reported as unknown. End of input also stops it, and then the network is shut down.
while ((line = Console.ReadLine()?.Trim()) != null && line != "exit")
{
    var word = line.Split(' ')[0].ToLowerInvariant();
    // The rest is everything after the first word, trimmed, so "cosmetic  Top hat" gives "Top
    // hat".
    var rest = line.Length > word.Length ? line.Substring(word.Length).Trim() : "";
    var local = ship.Local;
    // While the terminal is in use, any line other than key, frames, status or quit is typed into
    // it. Each line of its reply gets the prefix, and two frames follow.
    if (ship.Terminal.terminalInUse && word is not ("key" or "frames" or "status" or "quit"))
    {
        Console.WriteLine("terminal> " + ship.Submit(line).Replace("\n", "\nterminal> "));
        ship.Frames(2);
    }
    else switch (word)
    {
        // Press already advances one frame, so no extra frame is run here.
        case "key": ship.Press(KeyNamed(rest)); break;
        case "frames": ship.Frames(int.Parse(rest)); break;
        case "terminal": ship.Terminal.BeginUsingTerminal(local); ship.Frames(); break;
        case "quit": ship.Terminal.QuitTerminal(); ship.Frames(); break;
        case "leave": local.isInHangarShipRoom = false; ship.Frames(); break;
        case "enter": local.isInHangarShipRoom = true; ship.Frames(); break;
        case "kill": local.KillPlayer(Vector3.zero); ship.Frames(); break;
        case "revive": ship.Round.ReviveDeadPlayers(); ship.Frames(); break;
        case "reset": ship.Round.ResetShipFurniture(); ship.Frames(); break;
        // The number indexes Rack, which holds one suit per entry of Ship.Suits, so 0 to 3 work
        // and any other number throws.
        case "suit": ship.Rack[int.Parse(rest)].SwitchSuitToThis(local); ship.Frames(); break;
        case "block": LeonPlugin.MenuOpen = true; ship.Frames(); break;
        case "unblock": LeonPlugin.MenuOpen = false; ship.Frames(); break;
        case "chat": local.isTypingChat = !local.isTypingChat; ship.Frames(); break;
        case "body": ModelReplacementAPI.SetPlayerModelReplacement(local, typeof(SampleBody)); ship.Frames(); break;
        // With no name given, the cosmetic is "Top hat".
        case "cosmetic": ship.Cosmetic(local, rest.Length > 0 ? rest : "Top hat"); ship.Frames(); break;
        // The frame runs before the printout, so the printout shows the state after that frame.
        case "status": ship.Frames(); Status(); break;
        // A blank line only advances one frame.
        case "": ship.Frames(); break;
        // An unknown word runs no frame.
        default: Console.WriteLine("Unknown command: " + word); break;
    }
    ShowOverlay();
}
ship.Network.Shutdown();

/// <summary>Prints the overlay's texts when they changed since last shown.</summary>
void ShowOverlay()
{
    var now = string.Join(" | ", ship.Overlay());
    // Prints only when the text changed. An empty list is shown as "(hidden)".
    if (now != overlay) Console.WriteLine(now.Length > 0 ? "overlay: " + now : "overlay: (hidden)");
    overlay = now;
}

void Status()
{
    // Only players who are controlled or dead are listed, so the second slot stays out until a
    // peer connects.
    foreach (var player in ship.Round.allPlayerScripts.Where(player => player.isPlayerControlled || player.isPlayerDead))
    {
        var suit = player.currentSuitID;
        var replacement = player.GetComponent<BodyReplacementBase>() != null ? ", replacement body" : "";
        // Passing true includes inactive cosmetics. Each one is reported by whether its renderer
        // is forced off.
        var cosmetics = player.GetComponentsInChildren<MoreCompany.Cosmetics.CosmeticInstance>(true)
            .Select(cosmetic => cosmetic.GetComponent<Renderer>().forceRenderingOff ? "hidden" : "shown").ToArray();
        // ElementAtOrDefault gives null for a suit id past the end of Suits, and that prints as
        // nothing.
        Console.WriteLine($"{player.name} (client {player.actualClientId}{(player == ship.Local ? ", you" : "")}{(player.isPlayerDead ? ", dead" : "")}): " +
            $"{CharacterSelection.CurrentCharacter(player)}, suit {suit} {Ship.Suits.ElementAtOrDefault(suit)}, " +
            $"vanilla body {(PlayerModelSync.ShouldSuppressEmployeeModel(player) ? "hidden" : "shown")}" +
            $"{(player.thisPlayerModel.forceRenderingOff ? " (renderer off)" : "")}{replacement}" +
            (cosmetics.Length > 0 ? ", cosmetics " + string.Join(", ", cosmetics) : ""));
    }
    // Each Skin call binds its key with an empty default, which in this program's BepInEx also
    // writes the .cfg file.
    Console.WriteLine($"Skins: Employee = {ship.Skin("Employee")}, Baldi = {ship.Skin("Baldi")}, Leon = {ship.Skin("Leon")}");
}

// The arrow and escape aliases are checked first. Any other name must match a Key member, ignoring
// case, or Enum.Parse throws.
static Key KeyNamed(string name) => name.ToLowerInvariant() switch
{
    "up" => Key.UpArrow, "down" => Key.DownArrow, "left" => Key.LeftArrow, "right" => Key.RightArrow,
    "esc" => Key.Escape, var other => Enum.Parse<Key>(other, true)
};

/// <summary>A ModelReplacementAPI body, as a suit-model add-on would give one.</summary>
internal sealed class SampleBody : BodyReplacementBase { }
