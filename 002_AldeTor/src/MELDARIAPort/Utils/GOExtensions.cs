using System;
using System.Linq;
using UnityEngine;

namespace AldeTor.MELDARIAPort.Utils;

public static class GOExtensions
{
    /// <summary>
    /// Depth-first; the object itself is checked first, and the first match in child order wins.
    /// Substring matching is case-sensitive.
    /// </summary>
    public static GameObject? GetChild(this GameObject go, string childName, bool substrSearch = false, bool recursiveSearch = true)
    {
        if (go.name.Equals(childName) || (substrSearch && go.name.Contains(childName)))
            return go;

        for (int i = 0; i < go.transform.childCount; i++)
        {
            GameObject child = go.transform.GetChild(i).gameObject;

            GameObject? result = null;
            if (recursiveSearch)
                result = child.GetChild(childName, substrSearch, true);
            else if (child.name.Equals(childName) || (substrSearch && child.name.Contains(childName)))
                result = child;

            if (result != null)
                return result;
        }

        return null;
    }
}
