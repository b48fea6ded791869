// Stand-in for the game (RoR2.RadialForce): each physics step it searches the hurt boxes within
// radius of its transform (not on its teamFilter's team) and pulls each body: force along the line
// to the centre × forceMagnitude (negative = toward the centre), falling off to
// forceCoefficientAtEdge at the edge.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class RadialForce : MonoBehaviour
    {
        public float radius;
        public float damping;
        public float forceMagnitude;
        public float forceCoefficientAtEdge;
        public bool alwaysApply;
        public Vector3 radialForceOffset;

        public TeamFilter teamFilter { get; set; }

        /// <summary>The centre the force is around (the object's own transform until set).</summary>
        public new Transform transform
        {
            get => _center != null ? _center : base.transform;
            set => _center = value;
        }

        private Transform _center;

        private void FixedUpdate()
        {
            List<HurtBox> targets = new List<HurtBox>();
            SearchForTargets(targets);
            foreach (HurtBox hurtBox in targets) ApplyPullToHurtBox(hurtBox);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SearchForTargets(List<HurtBox> dest)
        {
            Vector3 center = transform.position + radialForceOffset;
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (body == null || body.hurtBoxGroup == null || body.hurtBoxGroup.hurtBoxes == null) continue;
                if (teamFilter != null && body.teamComponent != null && body.teamComponent.teamIndex == teamFilter.teamIndex) continue;
                if (Vector3.Distance(body.corePosition, center) > radius) continue;
                foreach (HurtBox hurtBox in body.hurtBoxGroup.hurtBoxes)
                    if (hurtBox != null) dest.Add(hurtBox);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyPullToHurtBox(HurtBox hurtBox)
        {
            if (hurtBox == null || hurtBox.healthComponent == null || hurtBox.healthComponent.body == null) return;
            CharacterBody body = hurtBox.healthComponent.body;
            Vector3 offset = body.corePosition - (transform.position + radialForceOffset);
            float t = radius > 0f ? Mathf.Clamp01(offset.magnitude / radius) : 1f;
            Vector3 force = offset.normalized * (forceMagnitude * Mathf.Lerp(1f, forceCoefficientAtEdge, t));
            if (body.characterMotor != null) body.characterMotor.ApplyForce(force, alwaysApply);
        }
    }
}
