/*
 * Stand-in for the engine's asynchronous loading namespace, which the plugin imports but uses
 * nothing from.
 */
namespace UnityEngine.ResourceManagement.AsyncOperations;

public struct AsyncOperationHandle
{
}
