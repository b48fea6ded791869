// Stand-in for the game (EntityStates.Railgunner.Scope.BaseScopeState): being scoped in. On enter it
// shows the scope overlay (an OverlayController with an instance of scopeOverlayPrefab), asks for the
// scope crosshair and lays the scope's camera values on the body's CameraTargetParams.
using System;
using System.Runtime.CompilerServices;
using RoR2;
using RoR2.HudOverlay;
using UnityEngine;

namespace EntityStates.Railgunner.Scope
{
    /// <summary>
    /// Sets up the scope on entry: an overlay and a crosshair request only when their prefabs are
    /// set, then a camera override that applies at once (transition 0). EndScopeParamsOverride
    /// removes the override through the kept handle. Both override methods do nothing when there is
    /// no CameraTargetParams.
    /// </summary>
    public class BaseScopeState : BaseState
    {
        /// <summary>A request that the body show another crosshair, until disposed.</summary>
        public struct CrosshairOverrideRequest : IDisposable
        {
            public GameObject crosshairPrefab;
            public bool disposed;

            public void Dispose() => disposed = true;
        }

        public GameObject scopeOverlayPrefab;
        public GameObject crosshairOverridePrefab;
        public CharacterCameraParams cameraParams;
        public OverlayController overlayController;
        public CrosshairOverrideRequest crosshairOverrideRequest;
        private CameraParamsOverrideHandle _cameraParamsOverrideHandle;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            if (scopeOverlayPrefab != null)
            {
                overlayController = new OverlayController();
                overlayController.OnInstanceAdded(UnityEngine.Object.Instantiate(scopeOverlayPrefab));
            }
            if (crosshairOverridePrefab != null) crosshairOverrideRequest = new CrosshairOverrideRequest { crosshairPrefab = crosshairOverridePrefab };
            StartScopeParamsOverride(0f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void StartScopeParamsOverride(float transitionDuration)
        {
            CameraTargetParams target = gameObject != null ? gameObject.GetComponent<CameraTargetParams>() : null;
            if (target == null) return;
            CameraParamsOverrideRequest request = new CameraParamsOverrideRequest { cameraParamsData = cameraParams != null ? cameraParams.data : default };
            _cameraParamsOverrideHandle = target.AddParamsOverride(request, transitionDuration);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void EndScopeParamsOverride(float transitionDuration)
        {
            CameraTargetParams target = gameObject != null ? gameObject.GetComponent<CameraTargetParams>() : null;
            if (target != null) _cameraParamsOverrideHandle = target.RemoveParamsOverride(_cameraParamsOverrideHandle, transitionDuration);
        }
    }
}
