/*
 * Stand-in for the game's pooled visual effect: the component on the root of a spawned effect.
 */
using UnityEngine;

namespace KingArt.Dow.Vfx.Code.Public.Pooling;

public class AbstractPooledVFX : Behaviour
{
}
