/*
 * Stand-in for the game's weapon data shared with the simulation: the ways a weapon kills.
 */
namespace KingArt.BattleLib.Data;

public class WeaponSharedSimulationData
{
    public enum WeaponDeathType
    {
        None,
        Normal,
        Ranged,
        Overkill,
    }
}
