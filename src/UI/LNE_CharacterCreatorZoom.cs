/*
 * Adds mouse-wheel zoom toward the character's head while the new-character panel of the start
 * screen is open, layered onto FejdStartup.UpdateCamera through Harmony. Postfix moves and turns
 * the camera after the vanilla update and records the offset and the unmodified rotation. Prefix
 * removes both before the next vanilla update, so vanilla logic starts from its own camera state.
 * Head lookup is cached per player object, and wheel input is ignored while the pointer is over a
 * scrollable or selectable UI element.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace ObleTo.UI
{
    [HarmonyPatch(typeof(FejdStartup), "UpdateCamera")]
    static class LNE_CharacterCreatorZoom
    {
        const float MaxZoom=0.72f;
        const float WheelStep=0.09f;
        const float Speed=10f;
        const float MinDistance=0.55f;
        static float _target,_zoom;
        static bool _applied,_hasHead;
        static Vector3 _offset,_head;
        static Quaternion _vanillaRotation;
        static GameObject _headOwner;static Transform _headBone;
        static void Prefix(FejdStartup __instance)
        {
            GameObject camera=__instance!=null?__instance.m_mainCamera:null;
            // Nothing to undo unless the last Postfix moved the camera; clearing _applied keeps
            // the same offset from being subtracted twice.
            if(!_applied||camera==null)return;
            camera.transform.position-=_offset;
            camera.transform.rotation=_vanillaRotation;
            _applied=false;
        }
        static void Postfix(FejdStartup __instance,float dt)
        {
            GameObject camera=__instance!=null?__instance.m_mainCamera:null;
            if(camera==null)return;
            bool open=__instance.m_newCharacterPanel!=null&&__instance.m_newCharacterPanel.activeInHierarchy;
            Transform head=open?FindHead(__instance.m_playerInstance):null;
            if(head!=null){_head=head.position;_hasHead=true;}
            // Closing the panel or losing the head sends the target back to zero so the camera
            // eases out; wheel steps of 0.09 give eight notches up to 0.72.
            if(!open||head==null)_target=0f;
            else if(!PointerOverUiControl()){float wheel=Input.mouseScrollDelta.y;if(Mathf.Abs(wheel)>0.01f)_target=Mathf.Clamp(_target+Mathf.Sign(wheel)*WheelStep,0f,MaxZoom);}
            // Frame-rate independent easing: at dt 0.016 the zoom covers about 15% of the
            // remaining gap per frame, and a negative dt counts as zero.
            _zoom=Mathf.Lerp(_zoom,_target,1f-Mathf.Exp(-Speed*Mathf.Max(dt,0f)));
            // Snaps the tail of the ease-out to exactly zero so the early return below stops
            // touching the camera.
            if(_target<=0f&&_zoom<0.002f)_zoom=0f;
            // _head keeps the last known position, so an ease-out after the head disappears still
            // aims at it.
            if(_zoom<=0f||!_hasHead)return;
            Vector3 cameraPosition=camera.transform.position;
            Quaternion cameraRotation=camera.transform.rotation;
            Vector3 toHead=_head-cameraPosition;
            float distance=toHead.magnitude;if(distance<0.01f)return;
            // Zoom advances as a fraction of the remaining gap, clamped so the camera never
            // closes past MinDistance.
            float step=Mathf.Min(distance*_zoom,Mathf.Max(0f,distance-MinDistance));
            // Example: at 3 units and zoom 0.72 the step is min(2.16, 2.45) = 2.16; at 1 unit it
            // is min(0.72, 0.45) = 0.45.
            _offset=toHead/distance*step;camera.transform.position=cameraPosition+_offset;
            // Turns at most halfway toward the head, reached only at full zoom.
            camera.transform.rotation=Quaternion.Slerp(cameraRotation,Quaternion.LookRotation(toHead,Vector3.up),_zoom/MaxZoom*0.5f);
            _vanillaRotation=cameraRotation;_applied=true;
        }
        static Transform FindHead(GameObject player)
        {
            if(player==null){_headOwner=null;_headBone=null;return null;}
            // Reuses the cached bone while the same player object is shown.
            if(player==_headOwner&&_headBone!=null)return _headBone;
            _headOwner=player;_headBone=null;
            VisEquipment visual=player.GetComponent<VisEquipment>();
            Transform[] bones=visual!=null&&visual.m_bodyModel!=null?visual.m_bodyModel.bones:null;
            if(bones!=null)foreach(Transform bone in bones)if(bone!=null&&bone.name=="Head"){_headBone=bone;break;}
            // Without a bone named Head, falls back to the helmet transform.
            if(_headBone==null&&visual!=null)_headBone=visual.m_helmet;
            return _headBone;
        }
        static bool PointerOverUiControl()
        {
            EventSystem system=EventSystem.current;if(system==null)return false;
            PointerEventData data=new PointerEventData(system){position=Input.mousePosition};
            Hits.Clear();system.RaycastAll(data,Hits);
            foreach(RaycastResult hit in Hits)
            {
                GameObject target=hit.gameObject;
                // Any hit inside a scroll view or selectable control means the wheel belongs to
                // the UI.
                if(target!=null&&(target.GetComponentInParent<ScrollRect>()!=null||target.GetComponentInParent<Selectable>()!=null))return true;
            }
            return false;
        }
        // A Postfix on a camera-driving method runs a *lot* — once every frame the character
        // creator is open — so allocating a fresh list here every frame produces a constant
        // stream of short-lived garbage for no reason. Reused across calls instead.
        static readonly List<RaycastResult> Hits=new List<RaycastResult>();
    }
}
