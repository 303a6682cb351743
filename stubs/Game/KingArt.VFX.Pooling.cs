/*
 * Stand-in for the game's pooled decal effect: the component on a decal the effect manager spawned.
 */
using UnityEngine;

namespace KingArt.VFX.Pooling;

public class AbstractPooledDecalEffect : Behaviour
{
}
