/*
 * Patches Hud.Awake to add a LayoutController, which lets the player drag, scale and reset HUD
 * panels and remembers where they were placed. The controller records each direct child whose name
 * starts with "LNE_" and contains "HUD". It scans on Awake, every 0.75 unscaled seconds, and on
 * entering edit mode. Editing is active while the inventory is visible with the cursor shown.
 * Positions are stored in PlayerPrefs as a center normalized to the HUD rect, keyed by prefix plus
 * object name, so they follow resolution changes. Scale changes and resets apply only to entries
 * whose names end in "_Compact".
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ObleTo
{
    /// <summary>
    /// Hace que cada recurso racial propio del HUD pueda salir de su recuadro fijo, situarse
    /// libremente sobre la pantalla, crecer o reducirse y recordar su posición entre sesiones.
    /// Se aplica a todos los HUD LNE_* basándose en su nombre para quedar
    /// preparada también para razas futuras.
    /// </summary>
    [HarmonyPatch]
    internal static class LNE_MovableHudLayout
    {
        /// <summary>
        /// The key is built the same way as an Entry's PreferenceKey plus "_Scale", so the literal
        /// prefix must stay equal to PreferencePrefix for stored scales to be found. Missing values
        /// read as 1, and stored values are kept within 0.5 to 2.
        /// </summary>
        internal static float GetScale(GameObject root)
        {
            return root==null ? 1f : Mathf.Clamp(PlayerPrefs.GetFloat("LNE_MovableHUD_v1_"+root.name+"_Scale",1f),.5f,2f);
        }

        [HarmonyPatch(typeof(Hud),"Awake")]
        [HarmonyPostfix]
        private static void HudAwakePostfix(Hud __instance)
        {
            // Skips adding a second controller when the HUD object already has one.
            if(__instance!=null && __instance.GetComponent<LayoutController>()==null)
            {
                __instance.gameObject.AddComponent<LayoutController>();
            }
        }

        private sealed class LayoutController : MonoBehaviour
        {
            /// <summary>
            /// Part of every stored key. Changing it leaves layouts saved under the old prefix
            /// unread.
            /// </summary>
            private const string PreferencePrefix="LNE_MovableHUD_v1_";
            private const float ScanInterval=.75f;

            /// <summary>
            /// One tracked panel and its stored-preference key.
            /// </summary>
            private sealed class Entry
            {
                internal readonly RectTransform Rect;
                internal readonly string PreferenceKey;
                internal readonly Vector2 DefaultPosition;

                internal Entry(RectTransform rect,string preferenceKey)
                {
                    // DefaultPosition is captured on discovery, before ScanForHudRoots applies any
                    // saved position. That is what lets a reset return the panel to its original
                    // spot.
                    Rect=rect; PreferenceKey=preferenceKey; DefaultPosition=rect.anchoredPosition;
                    // Scale is restored only for compact objects, matching the only entries
                    // ResizeOrReset will scale.
                    if(rect.name.EndsWith("_Compact",StringComparison.Ordinal))
                    {
                        float scale=GetScale(rect.gameObject);
                        rect.localScale=new Vector3(scale,scale,1f);
                    }
                }
            }

            /// <summary>
            /// Keyed by instance id, so repeated scans skip panels already known. _destroyedIds
            /// collects keys first because the dictionary cannot be changed while it is enumerated.
            /// </summary>
            private readonly Dictionary<int,Entry> _entries=new Dictionary<int,Entry>();
            private readonly List<int> _destroyedIds=new List<int>();
            private RectTransform _hudRect;
            private Entry _dragged;
            private Vector2 _pointerStartLocal;
            private Vector2 _panelStart;
            private float _nextScan;
            private bool _wasEditing;
            private Vector2 _lastHudSize;

            private void Awake()
            {
                // If the HUD has no RectTransform, _hudRect stays null and Update does nothing.
                _hudRect=transform as RectTransform;
                if(_hudRect!=null)
                {
                    _lastHudSize=_hudRect.rect.size;
                }
                ScanForHudRoots();
            }

            private void Update()
            {
                if(_hudRect==null)
                {
                    return;
                }

                // A HUD size change ends any drag with a save. It then re-maps each saved
                // normalized center onto the new size and clamps every entry, including those with
                // no saved position.
                if(_lastHudSize!=_hudRect.rect.size)
                {
                    FinishDrag(true);
                    _lastHudSize=_hudRect.rect.size;
                    foreach(Entry entry in _entries.Values)
                    {
                        ApplySavedPosition(entry);
                        ClampInsideHud(entry.Rect);
                    }
                }

                if(Time.unscaledTime>=_nextScan)
                {
                    _nextScan=Time.unscaledTime+ScanInterval;
                    ScanForHudRoots();
                }

                bool editing=IsEditingLayout();
                // Rescans on the frame editing starts, so HUDs created since the last scan can be
                // dragged at once.
                if(editing && !_wasEditing)
                {
                    ScanForHudRoots();
                }
                _wasEditing=editing;
                if(!editing)
                {
                    FinishDrag(true);
                    return;
                }

                // Ctrl scaling and reset are handled only while nothing is being dragged. On the
                // press frame, BeginDrag and ContinueDrag both run, the second with zero movement.
                if(_dragged==null)
                {
                    ResizeOrReset();
                }

                if(_dragged==null && Input.GetMouseButtonDown(0))
                {
                    BeginDrag();
                }

                if(_dragged!=null && Input.GetMouseButton(0))
                {
                    ContinueDrag();
                }

                if(_dragged!=null && Input.GetMouseButtonUp(0))
                {
                    FinishDrag(true);
                }
            }

            private static bool IsEditingLayout()
            {
                return InventoryGui.instance!=null && InventoryGui.IsVisible() && Cursor.visible;
            }

            private void ScanForHudRoots()
            {
                RemoveDestroyedEntries();
                for(int i=0;i<transform.childCount;i++)
                {
                    Transform child=transform.GetChild(i);
                    // Only direct children of the HUD are considered, not deeper descendants.
                    if(child==null || !IsMovableHudName(child.name))
                    {
                        continue;
                    }

                    RectTransform rect=child as RectTransform;
                    if(rect==null)
                    {
                        continue;
                    }

                    int id=rect.GetInstanceID();
                    if(_entries.ContainsKey(id))
                    {
                        continue;
                    }

                    Entry entry=new Entry(rect,GetPreferenceKey(child.name));
                    _entries[id]=entry;
                    ApplySavedPosition(entry);
                }
            }

            /// <summary>
            /// The "LNE_" prefix is case-sensitive, but "HUD" is matched in any case. So a name
            /// like LNE_FooHud passes, while LNE_Panel does not.
            /// </summary>
            private static bool IsMovableHudName(string objectName)
            {
                return !string.IsNullOrWhiteSpace(objectName)
                    && objectName.StartsWith("LNE_", StringComparison.Ordinal)
                    && objectName.IndexOf("HUD",StringComparison.OrdinalIgnoreCase)>=0;
            }

            private static string GetPreferenceKey(string objectName)
            {
                return PreferencePrefix+objectName;
            }

            /// <summary>
            /// Unity's overloaded equality makes a destroyed RectTransform compare equal to null,
            /// which is how removed panels are found. A dragged panel that was destroyed is dropped
            /// as well.
            /// </summary>
            private void RemoveDestroyedEntries()
            {
                _destroyedIds.Clear();
                foreach(KeyValuePair<int,Entry> pair in _entries)
                {
                    if(pair.Value==null || pair.Value.Rect==null)
                    {
                        _destroyedIds.Add(pair.Key);
                    }
                }

                for(int i=0;i<_destroyedIds.Count;i++)
                {
                    _entries.Remove(_destroyedIds[i]);
                }

                if(_dragged!=null && _dragged.Rect==null)
                {
                    _dragged=null;
                }
            }

            private void BeginDrag()
            {
                Vector2 pointer=Input.mousePosition;
                Entry selected=null;
                int frontmostSibling=int.MinValue;

                // Picks the entry drawn on top, meaning the highest sibling index among active
                // panels under the pointer. The >= lets a later entry win a tie.
                foreach(Entry entry in _entries.Values)
                {
                    RectTransform candidate=entry!=null ? entry.Rect : null;
                    if(candidate==null || !candidate.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    if(!RectTransformUtility.RectangleContainsScreenPoint(candidate,pointer,null))
                    {
                        continue;
                    }

                    int sibling=candidate.GetSiblingIndex();
                    if(selected==null || sibling>=frontmostSibling)
                    {
                        selected=entry;
                        frontmostSibling=sibling;
                    }
                }

                // The start pointer is kept in HUD-local space. If it cannot be converted, no drag
                // begins.
                if(selected==null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(_hudRect,pointer,null,out _pointerStartLocal))
                {
                    return;
                }

                _dragged=selected;
                _panelStart=selected.Rect.anchoredPosition;
            }

            private void ResizeOrReset()
            {
                if(!Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl))
                {
                    return;
                }

                Entry target=null;
                foreach(Entry entry in _entries.Values)
                {
                    // Only active panels named "_Compact" under the pointer qualify, and the
                    // highest sibling index wins.
                    if(entry.Rect!=null && entry.Rect.gameObject.activeInHierarchy && entry.Rect.name.EndsWith("_Compact",StringComparison.Ordinal)
                       && RectTransformUtility.RectangleContainsScreenPoint(entry.Rect,Input.mousePosition,null))
                    {
                        if(target==null || entry.Rect.GetSiblingIndex()>target.Rect.GetSiblingIndex())
                            target=entry;
                    }
                }
                if(target==null) return;

                if(Input.GetMouseButtonDown(1))
                {
                    // Removes the saved flag, position and scale, so later scans and GetScale fall
                    // back to the default position and scale 1.
                    PlayerPrefs.DeleteKey(target.PreferenceKey+"_Saved");
                    PlayerPrefs.DeleteKey(target.PreferenceKey+"_X");
                    PlayerPrefs.DeleteKey(target.PreferenceKey+"_Y");
                    PlayerPrefs.DeleteKey(target.PreferenceKey+"_Scale");
                    target.Rect.anchoredPosition=target.DefaultPosition;
                    target.Rect.localScale=Vector3.one;
                    ClampInsideHud(target.Rect);
                    PlayerPrefs.Save();
                    return;
                }

                float wheel=Input.mouseScrollDelta.y;
                if(Mathf.Abs(wheel)<.01f) return;
                // Each wheel event moves the scale by 0.05 in the wheel's direction, whatever the
                // delta's size, starting from the stored value rather than localScale. From 1.95
                // one step up gives 2.0, and further steps stay at 2.0. The clamped result is
                // saved, and so is the position after clamping.
                float scale=Mathf.Clamp(GetScale(target.Rect.gameObject)+Mathf.Sign(wheel)*0.05f,.5f,2f);
                PlayerPrefs.SetFloat(target.PreferenceKey+"_Scale",scale);
                target.Rect.localScale=new Vector3(scale,scale,1f);
                ClampInsideHud(target.Rect);
                SavePosition(target);
            }

            private void ContinueDrag()
            {
                if(_dragged==null || _dragged.Rect==null)
                {
                    return;
                }

                Vector2 pointerLocal;
                if(!RectTransformUtility.ScreenPointToLocalPointInRectangle(_hudRect,Input.mousePosition,null,out pointerLocal))
                {
                    return;
                }

                // The pointer's movement since the press is added to the panel's start position.
                // Starting at (100,50) with the pointer moved from (0,0) to (30,-10) gives
                // (130,40) before clamping.
                _dragged.Rect.anchoredPosition=_panelStart+(pointerLocal-_pointerStartLocal);
                ClampInsideHud(_dragged.Rect);
            }

            /// <summary>
            /// Each call in Update passes true, so ending a drag stores the position.
            /// </summary>
            private void FinishDrag(bool save)
            {
                if(_dragged==null)
                {
                    return;
                }

                if(_dragged.Rect!=null)
                {
                    ClampInsideHud(_dragged.Rect);
                    if(save)
                    {
                        SavePosition(_dragged);
                    }
                }
                _dragged=null;
            }

            /// <summary>Conserva el recurso completamente visible dentro del HUD.</summary>
            private void ClampInsideHud(RectTransform rect)
            {
                if(rect==null || _hudRect==null)
                {
                    return;
                }

                // Bounds come from the world corners mapped into HUD space, so scale and rotation
                // are taken into account. Each axis is shifted back only on the side that
                // overflows. The minimum side is checked first, so a panel wider than the HUD ends
                // up aligned to the left or bottom edge. For example, min.x = -980 with xMin =
                // -960 adds 20.
                Vector3[] corners=new Vector3[4];
                rect.GetWorldCorners(corners);
                Vector2 min=new Vector2(float.MaxValue,float.MaxValue);
                Vector2 max=new Vector2(float.MinValue,float.MinValue);
                for(int i=0;i<corners.Length;i++)
                {
                    Vector3 local=_hudRect.InverseTransformPoint(corners[i]);
                    min=Vector2.Min(min,local);
                    max=Vector2.Max(max,local);
                }

                Vector2 correction=Vector2.zero;
                Rect limits=_hudRect.rect;
                if(min.x<limits.xMin) correction.x+=limits.xMin-min.x;
                else if(max.x>limits.xMax) correction.x-=max.x-limits.xMax;

                if(min.y<limits.yMin) correction.y+=limits.yMin-min.y;
                else if(max.y>limits.yMax) correction.y-=max.y-limits.yMax;

                rect.anchoredPosition+=correction;
            }

            /// <summary>Guarda el centro normalizado del recurso, no una coordenada atada a la resolución concreta.</summary>
            private void SavePosition(Entry entry)
            {
                if(entry?.Rect==null || _hudRect==null)
                {
                    return;
                }

                Vector2 normalized=GetNormalizedCenter(entry.Rect);
                // The "_Saved" flag tells a stored layout apart from the 0.5 defaults, and
                // ApplySavedPosition does nothing without it. PlayerPrefs.Save writes the values
                // out on every call.
                PlayerPrefs.SetInt(entry.PreferenceKey+"_Saved",1);
                PlayerPrefs.SetFloat(entry.PreferenceKey+"_X",normalized.x);
                PlayerPrefs.SetFloat(entry.PreferenceKey+"_Y",normalized.y);
                PlayerPrefs.Save();
            }

            private void ApplySavedPosition(Entry entry)
            {
                if(entry==null || entry.Rect==null || _hudRect==null || PlayerPrefs.GetInt(entry.PreferenceKey+"_Saved",0)!=1)
                {
                    return;
                }

                // Stored values are clamped to 0 to 1 and interpolated across the current HUD
                // rect. At 0.75 on a HUD spanning -1280 to 1280, the desired x is 640.
                float normalizedX=Mathf.Clamp01(PlayerPrefs.GetFloat(entry.PreferenceKey+"_X",.5f));
                float normalizedY=Mathf.Clamp01(PlayerPrefs.GetFloat(entry.PreferenceKey+"_Y",.5f));
                Rect limits=_hudRect.rect;
                Vector2 desiredCenter=new Vector2(
                    Mathf.Lerp(limits.xMin,limits.xMax,normalizedX),
                    Mathf.Lerp(limits.yMin,limits.yMax,normalizedY));
                Vector2 currentCenter=GetCenterInHud(entry.Rect);
                // Moves the panel by the gap between its current and desired centers. This works
                // whatever its anchors, pivot or scale.
                entry.Rect.anchoredPosition+=(desiredCenter-currentCenter);
                ClampInsideHud(entry.Rect);
            }

            private Vector2 GetNormalizedCenter(RectTransform rect)
            {
                Vector2 center=GetCenterInHud(rect);
                Rect limits=_hudRect.rect;
                // InverseLerp maps an edge to 0 or 1. A center at 480 in a rect from -960 to 960
                // gives 0.75.
                return new Vector2(
                    Mathf.InverseLerp(limits.xMin,limits.xMax,center.x),
                    Mathf.InverseLerp(limits.yMin,limits.yMax,center.y));
            }

            private Vector2 GetCenterInHud(RectTransform rect)
            {
                Vector3[] corners=new Vector3[4];
                rect.GetWorldCorners(corners);
                // World corners 0 and 2 are opposite corners, so their midpoint is the panel's
                // center even when it is scaled.
                Vector3 worldCenter=(corners[0]+corners[2])*.5f;
                Vector3 local=_hudRect.InverseTransformPoint(worldCenter);
                return new Vector2(local.x,local.y);
            }
        }
    }
}
