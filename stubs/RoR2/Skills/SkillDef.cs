// Stand-in for the game (RoR2.Skills.SkillDef): a skill's data asset. GenericSkill asks it whether
// the skill can run and what state to start.
using EntityStates;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public string[] keywordTokens;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName = "Weapon";
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool attackSpeedBuffsRestockSpeed;
        public float attackSpeedBuffsRestockSpeed_Multiplier = 1f;
        public bool resetCooldownTimerOnUse;
        public bool fullRestockOnAssign = true;
        public bool dontAllowPastMaxStocks;
        public bool beginSkillCooldownOnSkillEnd;
        public bool isCooldownBlockedUntilManuallyReset;
        public bool isCombatSkill = true;
        public bool canceledFromSprinting;
        public bool cancelSprintingOnActivation = true;
        public bool forceSprintDuringState;
        public bool mustKeyPress;
        public bool hideStockCount;
        public bool hideCooldown;
        public bool suppressSkillActivation;

        /// <summary>
        /// Checks only IsReady here, whereas the game's SkillDef also requires the slot's state
        /// machine to accept an interrupt at interruptPriority.
        /// </summary>
        public virtual bool CanExecute(GenericSkill skillSlot) => IsReady(skillSlot);

        public virtual bool IsReady(GenericSkill skillSlot) => HasRequiredStockAndDelay(skillSlot);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool HasRequiredStockAndDelay(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;

        /// <summary>Takes the skill's stock, then starts its state on its machine (the state sees the stock left).</summary>
        public virtual void OnExecute(GenericSkill skillSlot)
        {
            skillSlot.stock -= stockToConsume;
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
            EntityStateMachine machine = skillSlot.stateMachine;
            if (machine != null && activationState.stateType != null)
            {
                // Uses SetNextState and ignores interruptPriority and cancelSprintingOnActivation,
                // whereas the game sets an interrupt state at interruptPriority.
                machine.SetNextState((EntityState)System.Activator.CreateInstance(activationState.stateType));
            }
        }
    }
}
