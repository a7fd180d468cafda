// Stand-in for the UnityEngine.SceneManagement namespace (plain stand-in, not the real engine); the code only imports it.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
    }
}
