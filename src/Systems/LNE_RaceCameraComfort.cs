/*
 * For the local player scaled taller than normal, lowers the point the camera follows and collides
 * from when a roof sits close overhead, and hides the player's own meshes while the camera is very
 * near the body. While the barber interface is open, it separately rescales the seat camera
 * distance. A prefix on GetCameraPosition creates the component on the camera when first needed
 * and calls UpdateAdjustment, which measures the roof with a sphere cast and eases _lowering
 * toward its target. The GetOffsetedEyePos and CollideRay2 patches then subtract that value.
 * OnPreCull hides renderers for one render, and OnPostRender and each later update restore them.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObleTo.Systems
{
    /// <summary>Bounded client-only presentation adjustment; never changes simulation or equipment transforms.</summary>
    internal sealed class LNE_RaceCameraComfort : MonoBehaviour
    {
        /// <summary>
        /// Buffer for the non-allocating roof sphere cast; hits beyond 16 are not seen.
        /// </summary>
        private readonly RaycastHit[] _roofHits = new RaycastHit[16];
        /// <summary>
        /// Renderers this component forced off in OnPreCull; RestoreRenderers turns each back on
        /// and empties the list.
        /// </summary>
        private readonly List<Renderer> _hidden = new List<Renderer>();
        private GameCamera _gameCamera;
        private Player _player;
        /// <summary>
        /// Current downward shift in world units, eased toward the roof-based target.
        /// </summary>
        private float _lowering;
        /// <summary>
        /// Detects jumps of more than 10 units (squared distance above 100) between updates.
        /// </summary>
        private Vector3 _lastPlayerPosition;
        private Renderer[] _renderers;
        private float _nextRendererScan;
        /// <summary>
        /// Whether the body was hidden at the previous cull, fed back into ShouldHideBody to choose
        /// the hide radius.
        /// </summary>
        private bool _bodyClose;

        private void Awake() { _gameCamera = GetComponent<GameCamera>(); }

        /// <summary>
        /// Limits every adjustment to the local, living player scaled above 1.01 in height who
        /// carries LNE_RaceCollisionSize. It also rules out free-fly, intro, cutscene, bed,
        /// sitting, attachment, teleport and standing on a ship. A missing config entry counts as
        /// enabled, and a null player returns false.
        /// </summary>
        private bool CanAdjust(Player player)
        {
            return (LNE_RaceServerConfig.AdaptiveRaceCamera?.Value ?? true) &&
                   _gameCamera != null && !_gameCamera.m_freeFly && player != null &&
                   player == Player.m_localPlayer && player.m_eye != null &&
                   player.transform.localScale.y > 1.01f &&
                   player.GetComponent<LNE_RaceCollisionSize>() != null && !player.IsDead() &&
                   !player.InIntro() && !player.InCutscene() && !player.InBed() &&
                   !player.IsAttached() && !player.IsSitting() && !player.IsTeleporting() &&
                   player.GetStandingOnShip() == null;
        }

        /// <summary>
        /// Pulls the eye down to 0.35 below the roof, but never raises it and never lowers it below
        /// the unscaled height eyeHeight/scale. Example: eye 3.0 at scale 1.5 with a roof at 2.8
        /// gives floor 2.0, target 2.45 and lowering 0.55. With no roof the height is infinite, the
        /// target clamps to eyeHeight and the lowering is 0.
        /// </summary>
        internal static float CalculateLowering(float eyeHeight,float scale,
            float overheadHeight)
        {
            if (scale <= 1.01f || eyeHeight <= 0f) return 0f;
            float floor=eyeHeight/scale;
            float target=Mathf.Clamp(overheadHeight-0.35f,floor,eyeHeight);
            return eyeHeight-target;
        }

        /// <summary>
        /// Moves 3 units per second toward a larger lowering and 1.5 back toward a smaller one, so
        /// dt 0.1 moves 0.3 or 0.15. A negative dt moves nothing.
        /// </summary>
        internal static float StepLowering(float current,float target,float dt)
        {
            return Mathf.MoveTowards(current,target,Mathf.Max(0f,dt)*(target>current?3f:1.5f));
        }

        /// <summary>
        /// Hides when the camera sits between 0.1 above the feet and 0.45 above the eye and is
        /// within a radius scaled by height. The radius is 0.72*scale to start hiding and
        /// 0.95*scale to keep hiding, so at scale 1.5 hiding starts under 1.08 and stops only at
        /// 1.425. This keeps the state from toggling at a single distance.
        /// </summary>
        internal static bool ShouldHideBody(float horizontalDistance,float cameraHeight,
            float eyeHeight,float scale,bool alreadyHidden)
        {
            float hideDistance = (alreadyHidden ? 0.95f : 0.72f) * scale;
            return cameraHeight >= 0.1f && cameraHeight <= eyeHeight+0.45f &&
                   horizontalDistance < hideDistance;
        }

        /// <summary>
        /// Projects the seat onto the camera's horizontal forward direction and sets aim to the
        /// point at that distance along the full forward ray. Returns the real head height divided
        /// by aim's height above the seat, clamped to 0.5..3, when it differs from 1 by more than
        /// 0.1; otherwise, and for degenerate input, it returns 1. Example: head 1.8 and aim 1.2
        /// above the seat give 1.5.
        /// </summary>
        internal static float BarberScale(Vector3 seat,Vector3 cameraPos,
            Vector3 forward,float headHeight,out Vector3 aim)
        {
            aim = cameraPos;
            Vector2 flatForward = new Vector2(forward.x, forward.z);
            if (flatForward.sqrMagnitude < 0.0001f || headHeight < 0.2f) return 1f;
            Vector2 toSeat = new Vector2(seat.x - cameraPos.x, seat.z - cameraPos.z);
            float travel = Vector2.Dot(toSeat, flatForward) / flatForward.sqrMagnitude;
            if (travel <= 0f) return 1f;
            aim = cameraPos + forward * travel;
            float aimedHeadHeight = aim.y - seat.y;
            if (aimedHeadHeight < 0.2f) return 1f;
            float headScale = Mathf.Clamp(headHeight / aimedHeadHeight, 0.5f, 3f);
            return headScale > 1.1f || headScale < 0.9f ? headScale : 1f;
        }

        /// <summary>
        /// When adjustment is not allowed, resets all state. Otherwise it casts a sphere of radius
        /// 0.18 upward from 0.5 above the feet to 0.8 above the eye, and uses the nearest hit that
        /// is not on the player as the overhead height.
        /// </summary>
        private void UpdateAdjustment(float dt)
        {
            // Renders hidden at the previous cull are restored before any state reset.
            RestoreRenderers();
            Player player = Player.m_localPlayer;
            if (!CanAdjust(player))
            {
                _lowering = 0f;
                _bodyClose = false;
                _player = null;
                _renderers = null;
                return;
            }

            Vector3 body=player.transform.position;
            float eyeHeight=player.m_eye.position.y-body.y;
            float overheadHeight=float.PositiveInfinity;
            int count=Physics.SphereCastNonAlloc(body+Vector3.up*0.5f,0.18f,Vector3.up,
                _roofHits,Mathf.Max(0.1f,eyeHeight+0.8f-0.5f),_gameCamera.m_blockCameraMask,
                QueryTriggerInteraction.Ignore);
            for(int i=0;i<count;i++)
            {
                Collider roof=_roofHits[i].collider;
                // Colliders in the player's own hierarchy are never treated as a roof.
                if(roof==null||roof.transform.IsChildOf(player.transform)) continue;
                // The cast starts 0.5 above the feet, so the hit distance plus 0.5 is the roof
                // height above the feet.
                overheadHeight=Mathf.Min(overheadHeight,0.5f+_roofHits[i].distance);
            }

            float target=CalculateLowering(eyeHeight,player.transform.localScale.y,overheadHeight);
            bool playerChanged=_player!=player;
            // A new player or a jump over 10 units snaps to the target instead of easing from the
            // old height.
            bool teleportedOrLoaded=playerChanged || (body-_lastPlayerPosition).sqrMagnitude>100f;
            _lowering=teleportedOrLoaded ? target : StepLowering(_lowering,target,dt);
            // The renderer cache and hide state belong to the previous player and are dropped.
            if(playerChanged){_renderers=null;_bodyClose=false;}
            _player=player;_lastPlayerPosition=body;
        }
        /// <summary>
        /// Uses _player from the last UpdateAdjustment; a null _player fails CanAdjust.
        /// </summary>
        private void OnPreCull()
        {
            RestoreRenderers();
            if(!CanAdjust(_player) || !(LNE_RaceServerConfig.HideBodyNearCamera?.Value ?? true))
            {
                _bodyClose=false;return;
            }
            Vector3 relative=transform.position-_player.transform.position;
            float horizontalDistance=new Vector2(relative.x,relative.z).magnitude;
            float eyeHeight=_player.m_eye.position.y-_player.transform.position.y;
            _bodyClose=ShouldHideBody(horizontalDistance,relative.y,eyeHeight,
                _player.transform.localScale.y,_bodyClose);
            if(!_bodyClose)return;
            // Fetches child renderers, inactive ones included, at most once every 0.25 seconds of
            // unscaled time.
            if(_renderers==null||Time.unscaledTime>=_nextRendererScan)
            {
                _renderers=_player.GetComponentsInChildren<Renderer>(true);
                _nextRendererScan=Time.unscaledTime+0.25f;
            }
            foreach(Renderer renderer in _renderers)
            {
                // Skips renderers that are disabled or already forced off, so RestoreRenderers
                // never re-enables a renderer that other code hid.
                if(renderer==null||!renderer.enabled||renderer.forceRenderingOff||
                    (!(renderer is SkinnedMeshRenderer)&&!(renderer is MeshRenderer)))continue;
                _hidden.Add(renderer);
                renderer.forceRenderingOff=true;
            }
        }
        /// <summary>
        /// Clears forceRenderingOff only on renderers this component set; destroyed ones are
        /// skipped.
        /// </summary>
        private void RestoreRenderers()
        {
            foreach(Renderer renderer in _hidden)
                if(renderer!=null)renderer.forceRenderingOff=false;
            _hidden.Clear();
        }
        /// <summary>
        /// After rendering, on disable and on destroy, renderers are restored so that none stays
        /// hidden.
        /// </summary>
        private void OnPostRender() { RestoreRenderers(); }
        private void OnDisable() { RestoreRenderers(); _lowering=0f; _bodyClose=false; }
        private void OnDestroy() { RestoreRenderers(); }

        [HarmonyPatch(typeof(GameCamera), "GetCameraPosition")]
        private static class PrepareCamera
        {
            /// <summary>
            /// Adds the component to the camera the first time, then refreshes the adjustment using
            /// the first argument as the time step.
            /// </summary>
            private static void Prefix(GameCamera __instance, float __0)
            {
                LNE_RaceCameraComfort comfort = __instance.GetComponent<LNE_RaceCameraComfort>();
                if (comfort == null) comfort = __instance.gameObject.AddComponent<LNE_RaceCameraComfort>();
                comfort.UpdateAdjustment(__0);
            }
        }

        [HarmonyPatch(typeof(GameCamera), "GetOffsetedEyePos")]
        private static class LowerFollowPoint
        {
            /// <summary>
            /// Lowers the eye position the camera follows by the current _lowering.
            /// </summary>
            private static void Postfix(GameCamera __instance, ref Vector3 __result)
            {
                LNE_RaceCameraComfort comfort = __instance.GetComponent<LNE_RaceCameraComfort>();
                if (comfort != null && comfort.CanAdjust(Player.m_localPlayer))
                    __result -= Vector3.up * comfort._lowering;
            }
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        private static class BarberCameraFit
        {
            /// <summary>
            /// While the local player is attached and the barber interface is visible, moves the
            /// camera along the seat-to-camera line by BarberScale's factor.
            /// </summary>
            private static void Postfix(GameCamera __instance)
            {
                Player player = Player.m_localPlayer;
                if (__instance == null || __instance.m_freeFly || player == null || !player.IsAttached() ||
                    (!(LNE_RaceServerConfig.AdaptiveRaceCamera?.Value ?? true) || !PlayerCustomizaton.IsBarberGuiVisible()))
                    return;
                Transform attach = player.GetAttachCameraPoint();
                if (attach == null) return;

                Vector3 seat = player.transform.position, desired = attach.position;
                float headHeight = player.GetHeadPoint().y - seat.y;
                float scale = LNE_RaceCameraComfort.BarberScale(seat, desired, attach.forward, headHeight, out Vector3 aim);
                if (scale == 1f) return;

                Vector3 away = desired - seat;
                Vector3 position = seat + away * scale;
                // When moving outward, casts from the scaled aim point toward the new spot. A
                // blocking hit on something other than the player stops the camera 0.15 short of
                // it. It never comes closer to that point than the original camera was to aim.
                if (scale > 1f)
                {
                    Vector3 scaledAim = seat + (aim - seat) * scale;
                    Vector3 ray = position - scaledAim;
                    float minimum = (desired - aim).magnitude;
                    if (ray.sqrMagnitude > 0.0001f && Physics.Raycast(scaledAim, ray.normalized,
                            out RaycastHit hit, ray.magnitude, __instance.m_blockCameraMask,
                            QueryTriggerInteraction.Ignore) &&
                        hit.distance > minimum && !hit.collider.transform.IsChildOf(player.transform))
                        position = scaledAim + ray.normalized * Mathf.Max(minimum,
                            hit.distance - 0.15f);
                }
                __instance.transform.position = position;
            }
        }

        [HarmonyPatch(typeof(GameCamera), "CollideRay2")]
        private static class LowerCollisionOrigin
        {
            /// <summary>
            /// Lowers the collision ray origin by the same amount as the follow point, so collision
            /// tests start from the lowered eye.
            /// </summary>
            private static void Prefix(GameCamera __instance, ref Vector3 __0)
            {
                LNE_RaceCameraComfort comfort = __instance.GetComponent<LNE_RaceCameraComfort>();
                if (comfort != null && comfort.CanAdjust(Player.m_localPlayer))
                    __0 -= Vector3.up * comfort._lowering;
            }
        }
    }
}
