/*
 * Stores, syncs and applies a packed tauren accessory choice for the male model, and provides skin
 * and horn-color file names and selector rows. The value is kept as text in the player's custom
 * data; Save writes it there, and ReadAndPublish copies it to the ZDO when the player is the
 * owning local player, while other clients read it from the ZDO. Apply passes a normalized value
 * to an LNE_TaurenAccessoryState on the character. That component finds the horn and ring objects
 * and horn-color material slots once, then toggles the objects and swaps the horn texture.
 * Normalize runs on every read, write and apply, so any out-of-range byte falls back to 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
namespace ObleTo.Systems
{
 // Tauren accessories are a packed preference: bits 0-7 horns, 8-15 nose
 // ring, 16-23 horn color. They apply to the male model only.
 internal static class LNE_TaurenAppearance
 {
  internal const string Prefab="LNE_Tauren";
  private const string Key="LNE_TaurenAccessoriesMale_v1";
  internal static readonly int NetworkKey=StringExtensionMethods.GetStableHashCode("LNE_TaurenAccessoriesMale_v1");
  internal static readonly string[] Horns={"tauren_horn_01","tauren_horn_02","tauren_horn_03","tauren_horn_04","tauren_horn_05","tauren_horn_06","tauren_horn_07","tauren_horn_08","tauren_horn_09","tauren_horn_10","tauren_horn_11","tauren_horn_12","tauren_horn_13","tauren_horn_14","tauren_horn_15"};
  internal static readonly string[] NoseRings={"","nosering_001","nosering_002"};
  // Skin slot 23 is never offered.
  internal static int NormalizeSkin(int id)=>id>=0&&id<=30&&id!=23?id:0;
  /// <summary>
  /// Skin ids are one-based against zero-based file numbers: id 1 gives tauren_male_skin_00_d.png
  /// and id 30 gives _29_, while 0, 23 and out-of-range ids give null.
  /// </summary>
  internal static string SkinFile(int id)=>NormalizeSkin(id)==0?null:"tauren_male_skin_"+(id-1).ToString("00")+"_d.png";
  internal static string HornColorFile(int id)=>id>0&&id<=3?"tauren_male_horncolor_"+id.ToString("00")+"_d.png":null;
  /// <summary>
  /// Extracts one byte: for 0x020105, group 0 (horns) is 5, group 1 (nose ring) is 1 and group 2
  /// (horn color) is 2.
  /// </summary>
  internal static int Choice(int value,int group)=>(value>>(group*8))&0xff;
  /// <summary>
  /// Each byte is range-checked on its own, bits above 23 are dropped and a negative value becomes
  /// 0; for example, 0x010014 becomes 0x010000 because horn byte 20 is not below 15.
  /// </summary>
  internal static int Normalize(int value)=>value<0?0:(Choice(value,0)<Horns.Length?Choice(value,0):0)|((Choice(value,1)<NoseRings.Length?Choice(value,1):0)<<8)|((Choice(value,2)<=3?Choice(value,2):0)<<16);
  /// <summary>
  /// Clears the group's byte before OR-ing in the new choice, then normalizes, so WithChoice(v,2,7)
  /// leaves horn color at 0 because 7 is above 3.
  /// </summary>
  internal static int WithChoice(int value,int group,int choice)=>Normalize((Normalize(value)&~(255<<(group*8)))|(choice<<(group*8)));
  internal static int Stored(Player player)=>player?.m_customData!=null&&player.m_customData.TryGetValue(Key,out string value)&&int.TryParse(value,out int parsed)?Normalize(parsed):0;
  internal static void Save(Player player,int value){if(player==null)return;if(player.m_customData==null)player.m_customData=new Dictionary<string,string>();player.m_customData[Key]=Normalize(value).ToString(CultureInfo.InvariantCulture);ReadAndPublish(player);}
  internal static int ReadAndPublish(Player player)
  {
   var nview=player!=null?player.m_nview:null;if(nview==null||!nview.IsValid())return Stored(player);var zdo=nview.GetZDO();
   // Only the owning local player writes, and only when the field differs; the -1 default never
   // equals a normalized value, so a missing field is always written.
   if(player==Player.m_localPlayer&&nview.IsOwner()){int value=Stored(player);if(zdo.GetInt(NetworkKey,-1)!=value)zdo.Set(NetworkKey,value);return value;}
   return Normalize(zdo.GetInt(NetworkKey,0));
  }
  internal static bool IsSkinMaterial(Material material)=>material!=null&&(Contains(material.name,"tauren_male_skin")||Contains(material.mainTexture?.name,"tauren_male_skin"));
  internal static bool IsHornMaterial(Material material)=>material!=null&&(Contains(material.name,"tauren_male_horncolor")||Contains(material.mainTexture?.name,"tauren_male_horncolor"));
  private static bool Contains(string value,string token)=>value!=null&&value.IndexOf(token,StringComparison.OrdinalIgnoreCase)>=0;
  internal static void Apply(GameObject root,int value,int model)
  {
   // Only model 0 gets tauren accessories; other models are left untouched.
   if(root==null||model!=0)return;
   var state=root.GetComponent<LNE_TaurenAccessoryState>();if(state==null)state=root.AddComponent<LNE_TaurenAccessoryState>();
   state.Apply(Normalize(value));
  }
  internal static void SkinSelector(Transform parent,float x,float y,float width,Font font,int appearance,Action<int> select)
  {
   var choices=new List<int>{0};for(int i=1;i<=30;i++)if(NormalizeSkin(i)!=0)choices.Add(i);
   // The skin id sits in bits 8-15 of the appearance value; selecting clears only that byte, so
   // other appearance bits survive, and labels subtract one to match SkinFile (id 1 shows 00).
   LNE_RaceBodyAppearance.Row(parent,x,y,width,font,LNE_Localization.Select("Piel","Skin"),(appearance>>8)&255,31,n=>n==0?LNE_Localization.Select("Original","Original"):(n-1).ToString("00"),n=>select((appearance&~0xff00)|(n<<8)),choices.ToArray());
  }
  internal static void Selector(Transform parent,float x,float y,float width,Font font,int value,Action<int> select)
  {
   value=Normalize(value);
   var prefab=ObjectDB.instance!=null?ObjectDB.instance.GetItemPrefab(Prefab):null;
   var root=prefab!=null?prefab.transform.Find("attach_male/attach_skin"):null;
   var horns=new List<int>();var rings=new List<int>{0};
   // Horns are offered only if the prefab's male attach point holds a rendered object of that
   // name; a missing prefab or path leaves root null and the list empty.
   for(int i=0;i<Horns.Length;i++)if(LNE_TrollAccessories.HasPiece(root,Horns[i]))horns.Add(i);
   for(int i=1;i<NoseRings.Length;i++)if(LNE_TrollAccessories.HasPiece(root,NoseRings[i]))rings.Add(i);
   LNE_RaceBodyAppearance.Row(parent,x,y,width,font,LNE_Localization.Select("Cuernos","Horns"),Choice(value,0),15,n=>(n+1).ToString("00"),n=>select(WithChoice(value,0,n)),horns.ToArray());
   LNE_RaceBodyAppearance.Row(parent,x,y-35f,width,font,LNE_Localization.Select("Aro de nariz","Nose ring"),Choice(value,1),3,n=>n==0?LNE_Localization.Select("Ninguno","None"):n.ToString("00"),n=>select(WithChoice(value,1,n)),rings.ToArray());
   LNE_RaceBodyAppearance.Row(parent,x,y-70f,width,font,LNE_Localization.Select("Color cuernos","Horn color"),Choice(value,2),4,n=>n==0?LNE_Localization.Select("Original","Original"):n.ToString("00"),n=>select(WithChoice(value,2,n)),null);
  }
 }
 /// <summary>
 /// Per-character cache of the tauren accessory objects and horn-color material slots, driven by
 /// LNE_TaurenAppearance.Apply.
 /// </summary>
 internal sealed class LNE_TaurenAccessoryState:MonoBehaviour
 {
  private readonly List<GameObject>[] _horns=new List<GameObject>[15];
  private readonly List<GameObject>[] _rings=new List<GameObject>[3];
  private readonly List<Slot> _textures=new List<Slot>();
  private readonly MaterialPropertyBlock _block=new MaterialPropertyBlock();
  /// <summary>
  /// -1 is never a normalized value, so the first Apply always runs.
  /// </summary>
  private int _last=-1;
  private sealed class Slot{internal Renderer Renderer;internal int Index;internal MaterialPropertyBlock Original;}
  private void Awake()
  {
   var transforms=GetComponentsInChildren<Transform>(true);
   for(int group=0;group<2;group++)
   {
    var names=group==0?LNE_TaurenAppearance.Horns:LNE_TaurenAppearance.NoseRings;var target=group==0?_horns:_rings;
    for(int choice=0;choice<target.Length;choice++)
    {
     target[choice]=new List<GameObject>();if(string.IsNullOrEmpty(names[choice]))continue;
     // Only objects with a renderer somewhere below them count, and every match is kept, so
     // duplicates are all toggled together.
     foreach(var candidate in transforms)if(string.Equals(candidate.name,names[choice],StringComparison.OrdinalIgnoreCase)&&candidate.GetComponentInChildren<Renderer>(true)!=null)target[choice].Add(candidate.gameObject);
    }
   }
   foreach(var renderer in GetComponentsInChildren<Renderer>(true))
   {
    var materials=renderer.sharedMaterials;
    // Snapshots the property block of each horn-color material index before any recolor, so it can
    // be restored later.
    for(int i=0;i<materials.Length;i++)if(LNE_TaurenAppearance.IsHornMaterial(materials[i])){var slot=new Slot{Renderer=renderer,Index=i,Original=new MaterialPropertyBlock()};renderer.GetPropertyBlock(slot.Original,i);_textures.Add(slot);}
   }
  }
  internal void Apply(int value)
  {
   if(_last==value)return;_last=value;
   for(int group=0;group<2;group++)
   {
    var pieces=group==0?_horns:_rings;int selected=LNE_TaurenAppearance.Choice(value,group);
    // Horns fall back to the first choice that has objects, so a missing horn choice still shows
    // some horn if any exist; rings have no fallback, and ring 0 hides all rings.
    if(group==0&&pieces[selected].Count==0)for(int i=0;i<pieces.Length;i++)if(pieces[i].Count>0){selected=i;break;}
    for(int choice=0;choice<pieces.Length;choice++)foreach(var part in pieces[choice])if(part!=null&&part.activeSelf!=(choice==selected))part.SetActive(choice==selected);
   }
   var color=LNE_RaceBodyAppearance.LoadTexture(LNE_TaurenAppearance.HornColorFile(LNE_TaurenAppearance.Choice(value,2)));
   // Restore the original property block when no horn color texture is selected.
   foreach(var slot in _textures)
   {
    if(slot.Renderer==null)continue;
    // An empty snapshot is cleared by passing null instead of being reapplied.
    if(color==null){slot.Renderer.SetPropertyBlock(slot.Original.isEmpty?null:slot.Original,slot.Index);continue;}
    slot.Renderer.GetPropertyBlock(_block,slot.Index);var material=slot.Renderer.sharedMaterials[slot.Index];
    // Starts from the renderer's current block so other properties stay, then sets whichever
    // main-texture name the shader exposes, with white _Color so no tint is applied.
    foreach(var property in new[]{"_MainTex","_BaseMap"})if(material.HasProperty(property))_block.SetTexture(property,color);
    _block.SetColor("_Color",Color.white);slot.Renderer.SetPropertyBlock(_block,slot.Index);
   }
  }
 }
}
