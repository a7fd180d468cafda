/*
 * Shrinks an existing race HUD root into a compact 220-pixel-wide strip, rearranges its panel
 * children for the race it is given, and pulls the ability slots out to sit in a row to the right
 * of it. Configure is the single entry point: it adds this component, restyles children by path,
 * and calls Detach for each slot. Detached slots are reparented beside the root, so the component
 * keeps them in _icons and follows its own enable, disable and destroy to show, hide or destroy
 * them. While the inventory is open with a visible cursor, OnGUI shows a hover tooltip with the
 * move and resize hints.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ObleTo
{
    internal sealed class LNE_CompactRaceHud : MonoBehaviour
    {
        /// <summary>
        /// Slots moved out by Detach. They no longer sit under this transform, so they are only
        /// shown, hidden and destroyed through this list.
        /// </summary>
        private readonly List<GameObject> _icons = new List<GameObject>();
        /// <summary>
        /// Text of the hidden Tier child for the races that have one. Its content is shown at the
        /// top of the hover tooltip instead of on the panel.
        /// </summary>
        private Text _details;

        /// <summary>
        /// Expects root to carry a RectTransform and the child paths named for the given race. At
        /// most one branch runs, because each returns. An unrecognized race still gets the renamed,
        /// 220x56 root and the component, but no child changes. The "_Compact" suffix added to the
        /// name is what the movable layout checks before it restores or changes an object's scale.
        /// </summary>
        internal static void Configure(GameObject root, string race)
        {
            root.name += "_Compact"; var component=root.AddComponent<LNE_CompactRaceHud>();
            var rect=(RectTransform)root.transform;
            rect.sizeDelta=new Vector2(220f,56f);
            if(race=="HighElf")
            {
                // Tier is read before it is hidden, so the tooltip can still show its text. The
                // fill clip is inset 2 pixels on each side after PlainTrack strips the track
                // sprite, which leaves a thin dark border around the fill.
                component.Clear("Panel"); component.Place("Panel",0f,0f,220f,56f); component._details=root.transform.Find("Panel/Tier").GetComponent<Text>(); component.Hide("Panel/Tier"); component.Place("Panel/Reserve",0f,32f,220f,18f); component.Place("Panel/ReserveTrack",0f,16f,220f,14f); component.PlainTrack("Panel/ReserveTrack"); var inner=(RectTransform)root.transform.Find("Panel/ReserveTrack/ReserveFillClip"); inner.offsetMin=new Vector2(2f,2f); inner.offsetMax=new Vector2(-2f,-2f); component.Place("Panel/BarrierDurability",0f,0f,220f,14f); component.Detach("Panel/Projectile",0,"Icon","State"); component.Detach("Panel/Barrier",1,"Icon","State");
                return;
            }
            if(race=="Orc")
            {
                // The Orc layout has no Tier text, so _details stays null and the tooltip shows
                // only the hints.
                component.Hide("InnerPanel"); component.Hide("WarcryBacking"); component.Hide("DemolisherBacking"); component.Clear("Panel"); component.Place("Panel",0f,0f,220f,56f); component.Place("Panel/Title",0f,15f,220f,18f); component.Place("Panel/FuryBar",0f,-4f,220f,16f); component.Detach("Panel/Warcry",0,"Icon","Label"); component.Detach("Panel/Demolisher",1,"Icon","Label");
                return;
            }
            if(race=="Fel")
            {
                // The Fel children sit under FelPanel rather than Panel. The inset frame is hidden
                // outright, not just cleared.
                component.Clear("FelPanel"); component.Hide("FelPanel/FelPanelInset"); component.Place("FelPanel",0f,0f,220f,56f); component.Place("FelPanel/EnergyBar",0f,20f,220f,18f); component.PlainTrack("FelPanel/EnergyBar"); var inner=(RectTransform)root.transform.Find("FelPanel/EnergyBar/EnergyTrack"); inner.offsetMin=new Vector2(2f,2f); inner.offsetMax=new Vector2(-2f,-2f); component.Detach("FelPanel/AbsorbSlot",0,"Icon","State"); component.Detach("FelPanel/EruptionSlot",1,"Icon","State");
                return;
            }
            if(race=="Tiefling")
            {
                // The root grows to 80 pixels tall to fit a 52-pixel ember track. If the clip's
                // anchors span the track, the insets 22/19 and -22/-23 leave a fill area
                // 220-44=176 wide and 52-19-23=10 tall.
                rect.sizeDelta=new Vector2(220f,80f); component.Clear("Panel"); component.Place("Panel",0f,0f,220f,80f); component._details=root.transform.Find("Panel/Tier").GetComponent<Text>(); component.Hide("Panel/Tier"); component.Place("Panel/Embers",0f,60f,220f,18f); component.Place("Panel/EmberTrack",0f,6f,220f,52f); var inner=(RectTransform)root.transform.Find("Panel/EmberTrack/EmberFillClip"); inner.offsetMin=new Vector2(22f,19f); inner.offsetMax=new Vector2(-22f,-23f); component.Place("Panel/Status",0f,0f,220f,14f); component.Detach("Panel/Fireball",0,"Icon","State"); component.Detach("Panel/Smoke",1,"Icon","State"); component.Detach("Panel/Strike",2,"Icon","State"); component.Detach("Panel/Conflagration",3,"Icon","State");
                return;
            }
            if(race=="Draenei")
            {
                // Same as the 80-pixel layout but 76 tall. With the 16-pixel vertical insets, the
                // 40-pixel light track keeps an 8-pixel-tall fill area, if the clip spans the
                // track.
                rect.sizeDelta=new Vector2(220f,76f); component.Clear("Panel"); component.Place("Panel",0f,0f,220f,76f); component._details=root.transform.Find("Panel/Tier").GetComponent<Text>(); component.Hide("Panel/Tier"); component.Place("Panel/Light",0f,56f,220f,18f); component.Place("Panel/LightTrack",0f,12f,220f,40f); var inner=(RectTransform)root.transform.Find("Panel/LightTrack/LightFillClip"); inner.offsetMin=new Vector2(22f,16f); inner.offsetMax=new Vector2(-22f,-16f); component.Place("Panel/Status",0f,0f,220f,16f); component.Detach("Panel/Gift",0,"Icon","State"); component.Detach("Panel/Prayer",1,"Icon","State"); component.Detach("Panel/Consecration",2,"Icon","State"); component.Detach("Panel/Judgment",3,"Icon","State"); component.Detach("Panel/Intervention",4,"Icon","State");
                return;
            }
            if(race=="Myrmidon")
            {
                rect.sizeDelta=new Vector2(220f,64f); component.Clear("Panel"); component.Place("Panel",0f,0f,220f,64f); component._details=root.transform.Find("Panel/Tier").GetComponent<Text>(); component.Hide("Panel/Tier"); component.Place("Panel/Viscosity",0f,44f,220f,18f); component.Place("Panel/ViscosityTrack",0f,24f,220f,16f); var inner=(RectTransform)root.transform.Find("Panel/ViscosityTrack/ViscosityFillClip"); inner.offsetMin=new Vector2(2f,2f); inner.offsetMax=new Vector2(-2f,-2f); component.Place("Panel/Status",0f,4f,220f,16f); component.Detach("Panel/Puddle",0,"Icon","State"); component.Detach("Panel/Spit",1,"Icon","State"); component.Detach("Panel/Skin",2,"Icon","State");
                return;
            }
            if(race=="DarkForestElf")
            {
                rect.sizeDelta=new Vector2(220f,64f); component.Clear("Panel"); component.Place("Panel",0f,0f,220f,64f); component._details=root.transform.Find("Panel/Tier").GetComponent<Text>(); component.Hide("Panel/Tier"); component.Place("Panel/Grace",0f,44f,220f,18f); component.Place("Panel/GraceTrack",0f,24f,220f,16f); var inner=(RectTransform)root.transform.Find("Panel/GraceTrack/GraceFillClip"); inner.offsetMin=new Vector2(2f,2f); inner.offsetMax=new Vector2(-2f,-2f); component.Place("Panel/Status",0f,4f,220f,16f); component.Detach("Panel/Calm",0,"Icon","State"); component.Detach("Panel/Roots",1,"Icon","State"); component.Detach("Panel/Lunar",2,"Icon","State"); component.Detach("Panel/Elune",3,"Icon","State"); component.Detach("Panel/Owl",4,"Icon","State"); component.Detach("Panel/Starfall",5,"Icon","State");
                return;
            }
            if(race=="Troll")
            {
                // This branch only makes the root taller and detaches its one slot. The panel
                // keeps its own backing and child layout.
                rect.sizeDelta=new Vector2(220f,90f); component.Detach("FrenzySlot",0,"Icon","State");
                return;
            }
            if(race=="Niflborn")
            {
                // Clear("") clears the root's own image, since Find maps an empty path to this
                // transform. FrostFill is inset 2 pixels inside its 220x16 frame by position and
                // size rather than by offsets. The null label name makes Detach use its icon,
                // overlay and key layout. This branch sets no _details.
                component.Clear(""); component.Place("Title",0f,35f,220f,18f); component.Place("FrostBarFrame",0f,19f,220f,16f); component.Place("FrostBarFrame/FrostFill",2f,2f,216f,12f); component.Place("FrostValue",0f,17f,220f,20f); component.Place("Status",0f,0f,220f,16f); component.Detach("HeartFrame",0,"HeartIcon",null); component.Detach("BreathFrame",1,"BreathIcon",null);
            }
        }

        /// <summary>
        /// An empty path stands for the root itself. Any other path is looked up below it with
        /// Transform.Find.
        /// </summary>
        private Transform Find(string path) { return path.Length == 0 ? transform : transform.Find(path); }
        /// <summary>
        /// Deactivates the whole subtree. A missing path is ignored.
        /// </summary>
        private void Hide(string path) { var value = Find(path); if (value != null) value.gameObject.SetActive(false); }
        /// <summary>
        /// Turns off only the node's own Image and every Outline on it. Children stay visible, so
        /// the panel loses its backing but keeps its content.
        /// </summary>
        private void Clear(string path)
        {
            var value=Find(path); if(value==null) return; var image=value.GetComponent<Image>(); if(image!=null) image.enabled=false;
            foreach(var outline in value.GetComponents<Outline>()) outline.enabled=false;
        }
        private void PlainTrack(string path)
        {
            // Replaces the track sprite with a flat, near-black, 90% opaque fill and turns off its
            // outlines.
            var image=Find(path).GetComponent<Image>(); image.sprite=null; image.type=Image.Type.Simple; image.color=new Color(0.025f,0.035f,0.045f,0.9f);
            foreach(var outline in image.GetComponents<Outline>()) outline.enabled=false;
        }
        private void Place(string path,float x,float y,float width,float height)
        {
            // Changes position and size relative to the node's existing anchors. Anchors and pivot
            // are left as they are.
            var rect=(RectTransform)Find(path); rect.anchoredPosition=new Vector2(x,y); rect.sizeDelta=new Vector2(width,height);
        }
        private void Detach(string path,int index,string iconName,string labelName)
        {
            // Clear runs before the move, so the slot arrives beside the root without its frame.
            var rect=(RectTransform)Find(path); Clear(path);
            // Passing false to SetParent keeps local values rather than world position. The
            // position is set below anyway. The new name is root name, "_", slot name and
            // "_Compact", so it keeps the root's prefix and also ends in "_Compact".
            var name=transform.name+"_"+rect.name+"_Compact"; rect.SetParent(transform.parent,false); rect.name=name;
            var root=(RectTransform)transform; rect.anchorMin=root.anchorMin; rect.anchorMax=root.anchorMax; rect.pivot=new Vector2(.5f,0f);
            // The first term is the distance from the root's pivot to its right edge. With a
            // centered pivot and width 220 that is 110, so slot 0 is centered at 148 and slot 1 at
            // 212. Each 56-wide slot then starts 10 pixels past the root and 8 pixels after the
            // previous one.
            rect.sizeDelta=new Vector2(56f,62f); rect.anchoredPosition=root.anchoredPosition+new Vector2((1f-root.pivot.x)*root.sizeDelta.x+38f+index*64f,0f);
            if(labelName!=null)
            {
                // With a label, the icon and label are stacked inside the slot: a 40x40 icon 22
                // pixels up, and a 62x22 label at the bottom in 9-point text.
                var icon=(RectTransform)rect.Find(iconName); icon.anchorMin=icon.anchorMax=new Vector2(.5f,0f); icon.pivot=new Vector2(.5f,0f); icon.anchoredPosition=new Vector2(0f,22f); icon.sizeDelta=new Vector2(40f,40f);
                var label=(RectTransform)rect.Find(labelName); label.anchorMin=label.anchorMax=new Vector2(.5f,0f); label.pivot=new Vector2(.5f,0f); label.anchoredPosition=Vector2.zero; label.sizeDelta=new Vector2(62f,22f); label.GetComponent<Text>().fontSize=9;
            }
            else
            {
                // Without a label, the sibling names come from the icon name. For "HeartIcon" the
                // base is "Heart", which gives HeartIcon and HeartOverlay for the images and
                // HeartKey for the key.
                var iconBase=iconName.Replace("Icon","");
                foreach(var childName in new[]{iconName,iconBase+"Overlay"})
                {
                    var icon=(RectTransform)rect.Find(childName); icon.anchoredPosition=new Vector2(8f,18f); icon.sizeDelta=new Vector2(40f,40f);
                }
                var key=(RectTransform)rect.Find(iconBase+"Key"); key.anchoredPosition=new Vector2(16f,0f);
            }
            // The slot starts out matching whether the root is currently shown. After that,
            // OnEnable and OnDisable keep the two in step.
            _icons.Add(rect.gameObject); rect.gameObject.SetActive(gameObject.activeInHierarchy);
        }
        private void OnEnable() { foreach(var icon in _icons) if(icon!=null) icon.SetActive(true); }
        private void OnDisable() { foreach(var icon in _icons) if(icon!=null) icon.SetActive(false); }
        /// <summary>
        /// The detached slots are not children of this object, so they would outlive it unless
        /// destroyed here.
        /// </summary>
        private void OnDestroy() { foreach(var icon in _icons) if(icon!=null) Destroy(icon); }
        private void OnGUI()
        {
            // Same condition the movable layout uses for edit mode, so the hints appear only while
            // the panels can be dragged.
            if(InventoryGui.instance==null || !InventoryGui.IsVisible() || !Cursor.visible) return;
            // The hover test covers the root and every active detached slot. The null camera
            // treats the mouse position as overlay-canvas screen coordinates.
            bool hovering=RectTransformUtility.RectangleContainsScreenPoint((RectTransform)transform,Input.mousePosition,null);
            foreach(var icon in _icons) if(icon!=null && icon.activeInHierarchy) hovering |= RectTransformUtility.RectangleContainsScreenPoint((RectTransform)icon.transform,Input.mousePosition,null);
            if(!hovering) return;
            var message=LNE_Localization.Select("Arrastrar: mover · Ctrl + rueda: tamaño\nCtrl + clic derecho: restablecer","Drag: move · Ctrl + wheel: resize\nCtrl + right click: reset");
            if(_details!=null) message=_details.text+"\n"+message;
            // Input measures y from the bottom and GUI from the top, hence Screen.height minus y.
            // On a 1920x1080 screen with the mouse at (1900,100), x clamps from 1916 to 1540 and y
            // is 998, so the 380x70 box stays on screen.
            var rect=new Rect(Mathf.Clamp(Input.mousePosition.x+16f,0f,Mathf.Max(0,Screen.width-380)),Mathf.Clamp(Screen.height-Input.mousePosition.y+18f,0f,Mathf.Max(0,Screen.height-70)),380f,70f);
            GUI.Box(rect,message);
        }
    }
}
