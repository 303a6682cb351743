/*
 * Stand-in for the game's model data: the corpse a model leaves for each death type, both as a
 * dictionary and as a plain list.
 */
using Il2CppSystem.Collections.Generic;
using KingArt.BattleLib.Data;
using UnityEngine;

namespace KingArt.Data;

public class ModelData
{
    public Dictionary<WeaponSharedSimulationData.WeaponDeathType, CorpsePerDeathType> CorpsesDic;
    public List<CorpsePerDeathType> Corpses;

    public class CorpsePerDeathType
    {
        public WeaponSharedSimulationData.WeaponDeathType DeathType;
        /// <summary>The corpse to show; null when the entry has none.</summary>
        public GameObject CorpseData;
    }
}
