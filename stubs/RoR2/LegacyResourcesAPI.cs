// Stand-in for the game (RoR2.LegacyResourcesAPI): loads a game asset by its resource path; the
// assets are what content loading (or a test) registered under that path.
using System.Collections.Generic;

namespace RoR2
{
    public static class LegacyResourcesAPI
    {
        private static readonly Dictionary<string, UnityEngine.Object> Assets = new Dictionary<string, UnityEngine.Object>();

        /// <summary>
        /// The Singularity Band's black hole, loaded by path: an (inactive) prefab with a RadialForce
        /// of 15 m pulling with 60 × 25 (the figures the Seeker code gives for it).
        /// </summary>
        static LegacyResourcesAPI()
        {
            UnityEngine.GameObject blackHole = new UnityEngine.GameObject("ElementalRingVoidBlackHole");
            blackHole.SetActive(false);
            RadialForce force = blackHole.AddComponent<RadialForce>();
            force.radius = 15f;
            force.forceMagnitude = -1500f;
            Register("Prefabs/Projectiles/ElementalRingVoidBlackHole", blackHole);
        }

        /// <summary>What content loading does: puts an asset under its path.</summary>
        public static void Register(string path, UnityEngine.Object asset) => Assets[path] = asset;

        public static T Load<T>(string path) where T : UnityEngine.Object => Assets.TryGetValue(path, out UnityEngine.Object asset) ? asset as T : null;
    }
}
