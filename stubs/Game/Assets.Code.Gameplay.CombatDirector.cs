/*
 * Stand-in for the game's combat director: the one instance that holds the simulation's puppet
 * states.
 */
using KingArt.BattleLib;

namespace Assets.Code.Gameplay.CombatDirector;

public class CombatDirector
{
    public CombatDirector()
    {
        Instance = this;
    }

    /// <summary>The director created last.</summary>
    public static CombatDirector Instance { get; private set; }

    public SyncPuppetStates States { get; } = new();
}
