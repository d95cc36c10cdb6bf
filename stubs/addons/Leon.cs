/*
 * Stand-in for the Leon add-on, which this machine lacks; not a rebuild of it. As that add-on does,
 * it registers its Leon skins as one family with the character selector, claims its own rack suit
 * from the employee suits, gives a preview, and blocks the selector while its own menu is open.
 * Entering puts on the Leon suit and shows that skin's model on the player; leaving removes it and
 * gives back the suit worn before, as does dying.
 */
using System.Collections.Generic;
using BepInEx;
using GameNetcodeStuff;
using LethalCharacterSelect;
using UnityEngine;

namespace RE4Leon
{
    [BepInPlugin("re4.leon", "RE4 Leon", "1.0.0")]
    public sealed class LeonPlugin : BaseUnityPlugin
    {
        public const string SuitName = "RE4 Leon";
        private static readonly Dictionary<PlayerControllerB, int> SuitBefore = new Dictionary<PlayerControllerB, int>();

        /// <summary>True while the add-on's own menu is open; the selector is blocked meanwhile.</summary>
        public static bool MenuOpen { get; set; }

        private void Awake()
        {
            Skin(CharacterSelection.LeonId, "Leon S. Kennedy (RE4 Gameplay)", 20);
            Skin("re4.leon.casual", "Leon (Casual) (RE4 Gameplay)", 21);
            CharacterSelection.RegisterMenuBlocker("re4.menu", () => MenuOpen);
            CharacterSelection.RegisterEmployeeSuitExclusion(id => id == LeonSuit());
        }

        private void Update()
        {
            foreach (var player in StartOfRound.Instance?.allPlayerScripts ?? new PlayerControllerB[0])
                if (player != null && player.isPlayerDead && SuitBefore.ContainsKey(player)) Wear(player, null);
        }

        private static void Skin(string id, string name, int order)
        {
            CharacterSelection.Register(new CharacterProvider(id, name, order,
                player => player.transform.Find(name) is { } model && model.gameObject.activeInHierarchy,
                (player, entering) => entering && LeonSuit() < 0 ? "The Leon suit is not in this ship." : null,
                (player, entering) => Wear(player, entering ? name : null)));
            CharacterSelection.RegisterFamily(id, "re4");
            CharacterSelection.RegisterPreview(id, _ => new CharacterPreview(Model(name)));
        }

        private static int LeonSuit() =>
            StartOfRound.Instance?.unlockablesList?.unlockables.FindIndex(item => item.unlockableName == SuitName) ?? -1;

        private static GameObject Model(string name)
        {
            var model = new GameObject(name, typeof(SkinnedMeshRenderer));
            model.transform.localScale = new Vector3(0.6f, 1.8f, 0.4f);
            return model;
        }

        private static void Wear(PlayerControllerB player, string skin)
        {
            foreach (Transform child in player.transform)
                if (child.name.StartsWith("Leon")) Destroy(child.gameObject);
            if (skin != null)
            {
                if (player.currentSuitID != LeonSuit()) SuitBefore[player] = player.currentSuitID;
                UnlockableSuit.SwitchSuitForPlayer(player, LeonSuit());
                Model(skin).transform.SetParent(player.transform, false);
            }
            else if (SuitBefore.Remove(player, out var suit)) UnlockableSuit.SwitchSuitForPlayer(player, suit);
        }
    }
}
