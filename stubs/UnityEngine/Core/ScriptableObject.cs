// Stand-in for UnityEngine.ScriptableObject (plain stand-in, not the real engine).
namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var instance = (T)System.Activator.CreateInstance(typeof(T), true);
            EngineLoop.SendMessage(instance, "Awake");
            EngineLoop.SendMessage(instance, "OnEnable");
            return instance;
        }
    }
}
