// Part of the Unity engine stand-in: UnityEngine.SceneManagement. The game names the namespace only
// (TestSupport.cs); the one scene is built in code, so the manager holds nothing.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
