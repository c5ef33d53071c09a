// Stand-in for LethalLib (LethalLib.Modules): network prefabs, and enemy registrations kept where they can be
// read.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        private static GameObject _holder;

        /// <summary>A GameObject with a NetworkObject under an inactive holder, so it never runs until
        /// instantiated.</summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            if (_holder == null)
            {
                _holder = new GameObject("NetworkPrefabs");
                _holder.SetActive(false);
            }
            // In this stub the prefab is only built; LethalLib also gives it an id derived from
            // its name and adds it to the network manager's prefab list.
            var prefab = new GameObject(name);
            prefab.transform.SetParent(_holder.transform, false);
            prefab.AddComponent<NetworkObject>();
            return prefab;
        }
    }

    public static class Levels
    {
        [System.Flags]
        public enum LevelTypes
        {
            None = 1 << 0, ExperimentationLevel = 1 << 2, AssuranceLevel = 1 << 3, VowLevel = 1 << 4,
            OffenseLevel = 1 << 5, MarchLevel = 1 << 6, RendLevel = 1 << 7, DineLevel = 1 << 8, TitanLevel = 1 << 9,
            AdamanceLevel = 1 << 11, ArtificeLevel = 1 << 12, EmbrionLevel = 1 << 13, Vanilla = 1 << 14, Modded = 1 << 15,
        }
    }

    public static class Enemies
    {
        public enum SpawnType { Default, Daytime, Outside }

        public sealed class SpawnableEnemy
        {
            public EnemyType enemy;
            public SpawnType spawnType;
            public Dictionary<Levels.LevelTypes, int> levelRarities;
            public Dictionary<string, int> customLevelRarities;
            public TerminalNode terminalNode;
            public TerminalKeyword infoKeyword;
        }

        public static readonly List<SpawnableEnemy> spawnableEnemies = new();

        public static void RegisterEnemy(EnemyType enemy, SpawnType spawnType, Dictionary<Levels.LevelTypes, int> levelRarities,
            Dictionary<string, int> customLevelRarities, TerminalNode infoNode = null, TerminalKeyword infoKeyword = null)
        {
            spawnableEnemies.Add(new SpawnableEnemy
            {
                enemy = enemy, spawnType = spawnType, levelRarities = levelRarities,
                customLevelRarities = customLevelRarities, terminalNode = infoNode, infoKeyword = infoKeyword,
            });
        }
    }
}
