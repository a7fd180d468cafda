/*
 * Shows at most one horn variant on a character by toggling child objects. Apply reuses or adds
 * this component on the root. The first Show scans all children once, including inactive ones, and
 * groups them by name. Later calls reuse those groups.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ObleTo.Systems
{
    internal sealed class LNE_KrigenHornState : MonoBehaviour
    {
        internal static void Apply(GameObject root, int choice)
        {
            if (root == null) return;
            var state = root.GetComponent<LNE_KrigenHornState>();
            if (state == null) state = root.AddComponent<LNE_KrigenHornState>();
            state.Show(choice);
        }

        /// <summary>
        /// One list per KrigenHorns name, indexed like that array and left unfilled until Collect
        /// runs.
        /// </summary>
        private readonly List<GameObject>[] _horns = new List<GameObject>[LNE_RaceBodyAppearance.KrigenHorns.Length];
        private bool _collected;

        private void Collect()
        {
            _collected = true;
            Transform[] transforms = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < _horns.Length; i++)
            {
                _horns[i] = new List<GameObject>();
                // Name matching ignores case. An object counts only if it or a descendant has a
                // Renderer.
                foreach (Transform transform in transforms)
                    if (string.Equals(transform.name, LNE_RaceBodyAppearance.KrigenHorns[i], System.StringComparison.OrdinalIgnoreCase)
                        && transform.GetComponentInChildren<Renderer>(true) != null)
                        _horns[i].Add(transform.gameObject);
            }
        }

        private void Show(int choice)
        {
            if (!_collected) Collect();
            // An out-of-range or empty choice falls back to the first variant that has objects. A
            // choice equal to the array length skips the fallback, so with three names, choice 3
            // hides them all.
            int shown = choice >= 0 && choice < _horns.Length && _horns[choice].Count > 0 ? choice : -1;
            for (int i = 0; choice != _horns.Length && shown < 0 && i < _horns.Length; i++)
                if (_horns[i].Count > 0) shown = i;

            // Objects that have been destroyed are skipped, and SetActive is called only when the
            // state must change.
            for (int i = 0; i < _horns.Length; i++)
            {
                foreach (GameObject horn in _horns[i])
                    if (horn != null && horn.activeSelf != (i == shown)) horn.SetActive(i == shown);
            }
        }
    }
}
