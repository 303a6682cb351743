/*
 * Stand-in for the engine's decal projector: a component that projects its material while enabled.
 */
namespace UnityEngine.Rendering.HighDefinition;

public class DecalProjector : Behaviour
{
    public Material material { get; set; }
}
