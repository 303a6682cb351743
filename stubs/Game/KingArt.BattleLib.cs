/*
 * Stand-in for the simulation's table of puppet states, indexed by sync id, with whether each slot
 * is in use.
 */
using Il2CppSystem.Collections.Generic;
using KingArt.BattleLib.Systems;

namespace KingArt.BattleLib;

public class SyncPuppetStates
{
    public readonly List<SyncPuppetState> _entries = new();
    public readonly List<bool> _isActiveEntries = new();
}
