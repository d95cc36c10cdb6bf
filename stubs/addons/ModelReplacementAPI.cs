/*
 * Stand-in for the ModelReplacementAPI add-on, which this machine lacks; not a rebuild of it. A
 * replacement is a BodyReplacementBase component on the player whose body, view and shadow model
 * objects exist under the player while it is there; removing it takes them away. Each frame the
 * add-on manages every player's wanted replacement and updates its view state.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;

namespace ModelReplacement
{
    [BepInPlugin("meow.ModelReplacementAPI", "ModelReplacementAPI", "2.4.0")]
    public sealed class ModelReplacementAPI : BaseUnityPlugin
    {
        private static readonly Dictionary<PlayerControllerB, Type> Wanted = new Dictionary<PlayerControllerB, Type>();

        public static void SetPlayerModelReplacement(PlayerControllerB player, Type type)
        {
            Wanted[player] = type;
            var current = player.GetComponent<BodyReplacementBase>();
            if (current != null && current.GetType() != type) UnityEngine.Object.Destroy(current);
            if (current == null || current.GetType() != type) player.gameObject.AddComponent(type);
        }

        public static void ResetPlayerModelReplacement(PlayerControllerB player)
        {
            var current = player.GetComponent<BodyReplacementBase>();
            if (current != null) UnityEngine.Object.Destroy(current);
            if (Wanted.TryGetValue(player, out var type)) player.gameObject.AddComponent(type);
        }

        public static void RemovePlayerModelReplacement(PlayerControllerB player)
        {
            Wanted.Remove(player);
            var current = player.GetComponent<BodyReplacementBase>();
            if (current != null) UnityEngine.Object.Destroy(current);
        }

        private void Update()
        {
            foreach (var player in StartOfRound.Instance?.allPlayerScripts ?? Array.Empty<PlayerControllerB>())
            {
                if (player == null) continue;
                PlayerControllerBPatch.ManageBodyReplacements(player);
                var view = player.GetComponent<ViewStateManager>() ?? player.gameObject.AddComponent<ViewStateManager>();
                view.controller = player;
                view.UpdatePlayer();
            }
        }

        public static class PlayerControllerBPatch
        {
            /// <summary>Puts the wanted replacement back on a player who has lost it.</summary>
            public static void ManageBodyReplacements(PlayerControllerB player)
            {
                if (Wanted.TryGetValue(player, out var type) && player.GetComponent<BodyReplacementBase>() == null)
                    player.gameObject.AddComponent(type);
            }
        }
    }

    public abstract class BodyReplacementBase : MonoBehaviour
    {
        public bool IsActive = true;
        public GameObject replacementModel;
        public GameObject replacementViewModel;
        public GameObject replacementModelShadow;

        private void Awake()
        {
            replacementModel = Part("Replacement model");
            replacementViewModel = Part("Replacement view model");
            replacementModelShadow = Part("Replacement shadow");
        }

        private GameObject Part(string name)
        {
            var part = new GameObject(name, typeof(SkinnedMeshRenderer));
            part.transform.SetParent(transform, false);
            return part;
        }

        private void OnDestroy()
        {
            Destroy(replacementModel);
            Destroy(replacementViewModel);
            Destroy(replacementModelShadow);
        }
    }
}

namespace ModelReplacement.Monobehaviors
{
    public abstract class ManagerBase : MonoBehaviour
    {
        public PlayerControllerB controller;
    }
}

namespace ModelReplacement
{
    /// <summary>Shows the name tags and the helmet shadow of its player.</summary>
    public sealed class ViewStateManager : Monobehaviors.ManagerBase
    {
        public Renderer nameTagObj;
        public Renderer nameTagObj2;
        public Renderer helmet;

        private void Awake()
        {
            nameTagObj = Part("Name tag");
            nameTagObj2 = Part("Name tag 2");
            helmet = Part("Helmet");
        }

        private Renderer Part(string name)
        {
            var part = new GameObject(name, typeof(MeshRenderer));
            part.transform.SetParent(transform, false);
            return part.GetComponent<Renderer>();
        }

        public void UpdatePlayer()
        {
            nameTagObj.enabled = nameTagObj2.enabled = true;
            helmet.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        }
    }
}
