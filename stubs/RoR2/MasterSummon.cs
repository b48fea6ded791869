// Stand-in for the game (RoR2.MasterSummon): spawns a master from its prefab, with its body at the
// given place, and tells onServerMasterSummonGlobal what was summoned and by whom.
using System;
using UnityEngine;

namespace RoR2
{
    public class MasterSummon
    {
        public struct MasterSummonReport
        {
            public MasterSummon masterSummon;
            public CharacterMaster leaderMasterInstance;
            public CharacterMaster summonMasterInstance;
            public CharacterBody summonBodyInstance;
        }

        public static event Action<MasterSummonReport> onServerMasterSummonGlobal;

        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public GameObject summonerBodyObject;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public Action<CharacterMaster> preSpawnSetupCallback;

        /// <summary>
        /// teamIndexOverride and ignoreTeamMemberLimit go unread here, while the game gives the
        /// summon the override team and refuses a summon past the team's member limit unless
        /// ignoreTeamMemberLimit is set.
        /// </summary>
        public CharacterMaster Perform()
        {
            if (masterPrefab == null) return null;
            CharacterMaster master = UnityEngine.Object.Instantiate(masterPrefab, position, rotation).GetComponent<CharacterMaster>();
            if (master == null) return null;
            preSpawnSetupCallback?.Invoke(master);
            CharacterBody body = null;
            if (master.bodyPrefab != null)
            {
                master.bodyInstanceObject = UnityEngine.Object.Instantiate(master.bodyPrefab, position, rotation);
                body = master.bodyInstanceObject.GetComponent<CharacterBody>();
                if (body != null) body.master = master;
            }
            CharacterBody summoner = summonerBodyObject != null ? summonerBodyObject.GetComponent<CharacterBody>() : null;
            onServerMasterSummonGlobal?.Invoke(new MasterSummonReport
            {
                masterSummon = this,
                leaderMasterInstance = summoner != null ? summoner.master : null,
                summonMasterInstance = master,
                summonBodyInstance = body,
            });
            return master;
        }
    }
}
