// Stand-in for the game (RoR2.SceneDef): a stage's data asset.
using UnityEngine;

namespace RoR2
{
    public class SceneDef : ScriptableObject
    {
        public bool blockOrbitalSkills;
    }
}
