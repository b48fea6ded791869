// Stand-in for the game (RoR2.CameraTargetParams): a body's camera settings; overrides are laid on
// top of them (AddParamsOverride) and taken off again (RemoveParamsOverride).
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class CameraTargetParams : MonoBehaviour
    {
        internal readonly List<CameraParamsOverride> overrides = new List<CameraParamsOverride>();

        public CameraParamsOverrideHandle AddParamsOverride(CameraParamsOverrideRequest request, float transitionDuration)
        {
            CameraParamsOverride added = new CameraParamsOverride { request = request, enterEndTime = Time.time + transitionDuration };
            overrides.Add(added);
            return new CameraParamsOverrideHandle { target = added };
        }

        public CameraParamsOverrideHandle RemoveParamsOverride(CameraParamsOverrideHandle handle, float transitionDuration)
        {
            if (handle.target != null)
            {
                handle.target.exitEndTime = Time.time + transitionDuration;
                overrides.Remove(handle.target);
            }
            return default;
        }
    }
}
