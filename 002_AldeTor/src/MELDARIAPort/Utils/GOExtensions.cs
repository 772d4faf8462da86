using UnityEngine;

namespace AldeTor.MELDARIAPort.Utils
{
    public static class GOExtensions
    {
        /// <summary>
        /// Function to get a 'deep' child of a GameObject.
        /// Depth-first; the object itself is checked first, and the first match in child order wins.
        /// Substring matching is case-sensitive.
        /// </summary>
        /// <returns>The child GameObject.</returns>
        /// <param name="go">The GameObject to search within.</param>
        /// <param name="childName">The name of the child to find.</param>
        /// <param name="substrSearch">Whether the search should look for any child whose name contains childName.</param>
        /// <param name="recursiveSearch">Whether to search recursively (I.e. within other children too). This is set to True by default.</param>
        public static GameObject? GetChild(
            this GameObject go,
            string childName,
            bool substrSearch = false,
            bool recursiveSearch = true)
        {
            // The root is tested first, so go itself can be returned in either mode.
            if (go.name.Equals(childName)
                || (substrSearch && go.name.Contains(childName)))
            {
                return go;
            }
            
            for (var i = 0; i < go.transform.childCount; i++)
            {
                var childGo = go.transform.GetChild(i).gameObject;
                GameObject? foundChild = null;
                if (recursiveSearch)
                {
                    // The recursive call leaves recursiveSearch at its default of true, so each
                    // child's whole subtree is searched before the next sibling. For example, A/X
                    // is found ahead of a later sibling X.
                    foundChild = childGo.GetChild(childName, substrSearch);
                }
                else if (childGo.name.Equals(childName)
                    || (substrSearch && childGo.name.Contains(childName)))
                {
                    foundChild = childGo;
                }

                if (foundChild != null)
                {
                    return foundChild;
                }
            }

            // Returns null when nothing matches, so callers must check.
            return null;
        }
    }
}
