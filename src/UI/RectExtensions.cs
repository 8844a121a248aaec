using System;
using UnityEngine;

namespace ElteRel.UI
{
    internal static class RectExtensions
    {
        /// <summary>Runs an action against a RectTransform, so a freshly made element can be
        /// laid out inline.</summary>
        public static void Let(this RectTransform rt, Action<RectTransform> action)
        {
            // Returns nothing, so Let can only end a chain, not continue one.
            action(rt);
        }
    }
}
