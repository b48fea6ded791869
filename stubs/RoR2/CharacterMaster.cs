// Stand-in for the game (RoR2.CharacterMaster): the controller behind a body, holding its inventory.
using UnityEngine;

namespace RoR2
{
    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyInstanceObject;
        public GameObject bodyPrefab;
        public MasterCatalog.MasterIndex masterIndex = MasterCatalog.MasterIndex.none;

        /// <summary>The masters on active objects (prefabs are kept inactive).</summary>
        public static System.Collections.ObjectModel.ReadOnlyCollection<CharacterMaster> readOnlyInstancesList =>
            System.Array.AsReadOnly(System.Array.FindAll(FindObjectsOfType<CharacterMaster>(), m => m.isActiveAndEnabled));

        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();

        /// <summary>Kills for good: the body and the master are destroyed.</summary>
        public void TrueKill()
        {
            if (bodyInstanceObject != null) Destroy(bodyInstanceObject);
            Destroy(gameObject);
        }

        public Inventory inventory => GetComponent<Inventory>();

        /// <summary>The network id of the master's object (its instance id, as NetworkIdentity gives it).</summary>
        public UnityEngine.Networking.NetworkInstanceId netId => new UnityEngine.Networking.NetworkInstanceId((uint)gameObject.GetInstanceID());

        public CharacterBody GetBody() => bodyInstanceObject != null ? bodyInstanceObject.GetComponent<CharacterBody>() : null;

        public GameObject GetBodyObject() => bodyInstanceObject;

        public bool hasBody => bodyInstanceObject != null;


        private readonly System.Collections.Generic.List<Deployable> _deployables = new System.Collections.Generic.List<Deployable>();

        /// <summary>The master's deployables (turrets, flowers), in the order they were added.</summary>
        public System.Collections.Generic.IReadOnlyList<Deployable> deployables => _deployables;

        public void AddDeployable(Deployable deployable, DeployableSlot slot)
        {
            deployable.ownerMaster = this;
            _deployables.Add(deployable);
        }

        public void RemoveDeployable(Deployable deployable)
        {
            _deployables.Remove(deployable);
        }

        /// <summary>The master's body has started.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void OnBodyStart(CharacterBody body)
        {
        }

        public bool IsDeadAndOutOfLivesServer()
        {
            CharacterBody body = GetBody();
            return body == null || body.healthComponent == null || !body.healthComponent.alive;
        }
    }
}
