/*
 * Stand-in for the game's main configuration: the per-category decal instance limits, indexed by
 * DecalCategory.
 */
namespace Configs.Configurations;

public class GameConfiguration
{
    public int[] DecalEffectInstanceLimits;
}
