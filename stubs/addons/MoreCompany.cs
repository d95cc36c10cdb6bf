/*
 * Stand-in for the MoreCompany add-on's cosmetics, which this machine lacks; not a rebuild of it.
 * A cosmetic application sits on a player's head and holds the cosmetic objects it spawned, each
 * with a renderer.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MoreCompany.Cosmetics
{
    public sealed class CosmeticInstance : MonoBehaviour { }

    public sealed class CosmeticApplication : MonoBehaviour
    {
        public List<CosmeticInstance> spawnedCosmetics = new List<CosmeticInstance>();

        public CosmeticInstance SpawnCosmetic(string name)
        {
            var cosmetic = new GameObject(name, typeof(MeshRenderer)).AddComponent<CosmeticInstance>();
            cosmetic.transform.SetParent(transform, false);
            spawnedCosmetics.Add(cosmetic);
            return cosmetic;
        }
    }
}
