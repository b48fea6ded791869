// Stand-in for the game (ChildLocator): finds a named child of a model.
using UnityEngine;

public class ChildLocator : MonoBehaviour
{
    /// <summary>The first transform under this object with that name.</summary>
    public Transform FindChild(string childName)
    {
        foreach (Transform t in GetComponentsInChildren<Transform>(true))
        {
            if (t.gameObject.name == childName) return t;
        }
        return null;
    }
}
