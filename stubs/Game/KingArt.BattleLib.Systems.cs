/*
 * Stand-in for the simulation's view of one unit: its sync id, its shared death state and whether
 * it is dying.
 */
namespace KingArt.BattleLib.Systems;

public readonly record struct SyncId(int Value)
{
    public static explicit operator int(SyncId id) => id.Value;
}

public class SyncSharedState
{
    public bool DeadAndPlayingDeath;
    public bool DeadAndEmpty;
    public SyncId SyncId;
}

public class SyncPuppetState
{
    public SyncSharedState SharedState;
    public bool IsDying;
}
