/*
 * Stand-in for the engine's scene management namespace, which the plugin imports but uses nothing
 * from.
 */
namespace UnityEngine.SceneManagement;

public static class SceneManager
{
}
