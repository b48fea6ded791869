// Stand-in for the game (RoR2.HudOverlay.OverlayController): one HUD overlay and the instances of its
// prefab that it shows (each registered through OnInstanceAdded), at an alpha.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.HudOverlay
{
    public class OverlayController
    {
        private readonly List<GameObject> _instances = new List<GameObject>();

        public IReadOnlyList<GameObject> instancesList => _instances;

        public float alpha { get; set; } = 1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnInstanceAdded(GameObject instance)
        {
            _instances.Add(instance);
        }
    }
}
