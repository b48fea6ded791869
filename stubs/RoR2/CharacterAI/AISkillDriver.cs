// Stand-in for the game (RoR2.CharacterAI.AISkillDriver): one rule of an AI master: when and how
// it uses a skill and moves.
using RoR2.Skills;
using UnityEngine;

namespace RoR2.CharacterAI
{
    /// <summary>
    /// skillSlot, moveTargetType, movementType and aimType are plain ints here, where the game
    /// types them with enums.
    /// </summary>
    public class AISkillDriver : MonoBehaviour
    {
        public string customName;
        public int skillSlot;
        public SkillDef requiredSkill;
        public bool requireSkillReady;
        public bool requireEquipmentReady;
        public bool shouldFireEquipment;
        public float minUserHealthFraction;
        public float maxUserHealthFraction;
        public float minTargetHealthFraction;
        public float maxTargetHealthFraction;
        public float minDistance;
        public float maxDistance;
        public bool selectionRequiresTargetLoS;
        public bool selectionRequiresOnGround;
        public bool selectionRequiresTargetNonFlier;
        public bool selectionRequiresAimTarget;
        public int maxTimesSelected;
        public int moveTargetType;
        public bool activationRequiresTargetLoS;
        public bool activationRequiresAimTargetLoS;
        public bool activationRequiresAimConfirmation;
        public int movementType;
        public float moveInputScale;
        public float aimVectorDampTimeOverride;
        public float aimVectorMaxSpeedOverride;
        public int aimType;
        public bool ignoreNodeGraph;
        public bool shouldSprint;
    }
}
