/*
 * Stand-in for the game's visual puppets: the models that show units, shown or hidden by their
 * level of detail, and refreshed from the simulation.
 */
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using KingArt.BattleLib.Systems;

namespace Assets.Code.Gameplay.Puppet;

public enum VisibilityLOD
{
    Hidden,
    Full,
}

public enum ReactionType
{
    Idle,
    DeathDown,
}

public class ReactionVisualPuppet
{
    public ReactionType Type;
    private VisibilityLOD _lod = VisibilityLOD.Full;

    public bool IsVisible { get; private set; } = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVisibility(VisibilityLOD lod)
    {
        _lod = lod;
        IsVisible = lod != VisibilityLOD.Hidden;
    }

    /// <summary>Refreshes the puppet's visibility at its level of detail.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncWithSimulation() => UpdateVisibility(_lod);
}

public class SyncPuppet : Il2CppObjectBase
{
    public bool IsModel;
    public bool IsDeadAndDown;
    public SyncSharedState _sharedState;
    public SyncId SyncId;
    private VisibilityLOD _lod = VisibilityLOD.Full;

    public bool IsVisible { get; private set; } = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVisibility(VisibilityLOD lod)
    {
        _lod = lod;
        IsVisible = lod != VisibilityLOD.Hidden;
    }

    /// <summary>Takes the shared state of its entry in the simulation, then refreshes its visibility.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncWithSimulation()
    {
        var entries = CombatDirector.CombatDirector.Instance?.States._entries;
        int index = (int)SyncId;
        if (entries != null && index >= 0 && index < entries.Count)
            _sharedState = entries[index].SharedState;
        UpdateVisibility(_lod);
    }
}
