// Stand-in for the game (RoR2.PlayerCharacterMasterController): marks a master as a player's. Live
// ones are listed in instances.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class PlayerCharacterMasterController : MonoBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> _instances = new List<PlayerCharacterMasterController>();

        public static IList<PlayerCharacterMasterController> instances => _instances.AsReadOnly();

        public bool isLocalPlayer { get; set; }

        public CharacterMaster master => GetComponent<CharacterMaster>();

        private void OnEnable() => _instances.Add(this);

        private void OnDestroy() => _instances.Remove(this);
    }
}
