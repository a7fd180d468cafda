// Stands in for the game's Utils helpers (plain stand-in, not the real thing): child search, main camera and prefab names.
using System.Collections.Generic;
using UnityEngine;

public class Utils
{
    public enum IterativeSearchType
    {
        DepthFirst,
        BreadthFirst
    }

    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.BreadthFirst)
    {
        if (aParent == null)
        {
            return null;
        }
        if (searchType == IterativeSearchType.DepthFirst)
        {
            var stack = new Stack<Transform>();
            stack.Push(aParent);
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                if (t != aParent && t.name == aName)
                {
                    return t;
                }
                for (int i = t.childCount - 1; i >= 0; i--)
                {
                    stack.Push(t.GetChild(i));
                }
            }
            return null;
        }
        var queue = new Queue<Transform>();
        queue.Enqueue(aParent);
        while (queue.Count > 0)
        {
            Transform t = queue.Dequeue();
            if (t != aParent && t.name == aName)
            {
                return t;
            }
            for (int i = 0; i < t.childCount; i++)
            {
                queue.Enqueue(t.GetChild(i));
            }
        }
        return null;
    }

    public static Camera GetMainCamera()
    {
        return Camera.main;
    }

    public static string GetPrefabName(GameObject gameObject)
    {
        return GetPrefabName(gameObject.name);
    }

    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut >= 0 ? name.Substring(0, cut) : name;
    }
}
