// Stand-in for the game (EntityStates.Railgunner.Scope.BaseWindUp): raising the scope, for duration seconds.
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

namespace EntityStates.Railgunner.Scope
{
    public class BaseWindUp : BaseState
    {
        public float duration;
        public GameObject windupEffectPrefab;
        public CharacterCameraParams cameraParams;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
