using System;
using System.Collections.Generic;
using UnityEngine;

namespace Valnetix.Mercenary
{
    internal static partial class NativeRenderers
    {
        /// <summary>
        /// Keeps, in their original order, the renderers that the skin parameters list, that the model
        /// lists, or whose path under the owner is a known native path. A renderer whose name and path
        /// equal those of one already kept is dropped, so each native mesh is returned once.
        /// </summary>
        private static T[] Select<T>(T[] renderers, Func<T, string> name, Func<T, bool> inSkin, Func<T, bool> inModel, Func<T, string> path, Func<T, bool> knownNativePath) where T : Renderer
        {
            var kept = new List<T>();
            var seen = new HashSet<(string, string)>();
            foreach (var renderer in renderers)
            {
                if ((inSkin(renderer) || inModel(renderer) || knownNativePath(renderer)) && seen.Add((name(renderer), path(renderer)))) kept.Add(renderer);
            }
            return kept.ToArray();
        }
    }
}
