/*
 * Stores, syncs and applies troll accessory choices, with separate packed values and catalogs for
 * the male and female models. Each value packs one byte per group (tusks, piercing, earrings) and
 * lives in player custom data. The owning local player publishes it to the ZDO, and other clients
 * read it back from there. Selector builds one UI row per group from the pieces present on the
 * troll item prefab. Apply passes the normalized value to an LNE_TrollAccessoryState, which shows
 * only the resolved piece in each group and falls back to the first available choice when the
 * requested one is missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
namespace ObleTo.Systems
{
 internal static class LNE_TrollAccessories
 {
  private const string Key="LNE_TrollAccessoriesMale_v1";
  /// <summary>
  /// Male and female choices use separate keys, so each model keeps its own set.
  /// </summary>
  private const string FemaleKey="LNE_TrollAccessoriesFemale_v1";
  private static readonly int NetworkKey=StringExtensionMethods.GetStableHashCode("LNE_TrollAccessoriesMale_v1");
  private static readonly int FemaleNetworkKey=StringExtensionMethods.GetStableHashCode("LNE_TrollAccessoriesFemale_v1");
  // Groups: 0 tusks, 1 piercing, 2 earrings; one byte each in the packed value.
  internal static readonly string[][] Names=new[]{new[]{"Colmillos","Tuskenbroken","Colmilloslargos"},new[]{"","Bonering","Ring"},new[]{"","Aretes","Aretesmixtos","Aretescolmillo","Aretehueso"}};
  /// <summary>
  /// A null entry means the choice does not exist for this model (broken tusks for female); an
  /// empty string means none and is always available.
  /// </summary>
  internal static readonly string[][] FemaleNames=new[]{new[]{"Colmillos",null,"Colmilloslargos"},new[]{"","BoneringFem","RingFem"},new[]{"","AretesFem","AretesmixtosFem","AretescolmilloFem","Areteshueso"}};
  private static readonly string[][] Labels=new[]{new[]{"Originales","Rotos","Largos"},new[]{"Ninguno","Hueso","Aro"},new[]{"Ninguno","Aros","Mixtos","Colmillo","Hueso"}};
  private static readonly string[][] EnglishLabels=new[]{new[]{"Original","Broken","Long"},new[]{"None","Bone","Ring"},new[]{"None","Rings","Mixed","Tusk","Bone"}};
  /// <summary>
  /// The range is checked against the male catalog, whose group lengths the female catalog shares;
  /// for example, earrings byte 7 is beyond 5 entries and becomes 0.
  /// </summary>
  internal static int Choice(int packed,int group){int value=(packed>>(group*8))&255;return value<Names[group].Length?value:0;}
  internal static int Normalize(int packed)=>packed<0?0:Choice(packed,0)|(Choice(packed,1)<<8)|(Choice(packed,2)<<16);
  internal static int WithChoice(int packed,int group,int choice)=>Normalize((Normalize(packed)&~(255<<(group*8)))|(choice<<(group*8)));
  internal static bool IsPiece(string name)
  {
   foreach(string[][] catalog in new[]{Names,FemaleNames})
    foreach(string[] group in catalog)
     foreach(string item in group)if(!string.IsNullOrEmpty(item)&&string.Equals(item,name,StringComparison.OrdinalIgnoreCase))return true;
   return false;
  }
  /// <summary>
  /// Walks from the transform up through its parents, so a renderer nested anywhere under an
  /// accessory counts.
  /// </summary>
  internal static bool IsAccessoryRenderer(Transform renderer){for(Transform cursor=renderer;cursor!=null;cursor=cursor.parent)if(IsPiece(cursor.name))return true;return false;}
  internal static int Stored(Player player,bool female=false)=>player!=null&&player.m_customData!=null&&player.m_customData.TryGetValue(female?FemaleKey:Key,out string value)&&int.TryParse(value,out int packed)?Normalize(packed):0;
  internal static void Save(Player player,int packed,bool female=false){if(player==null)return;if(player.m_customData==null)player.m_customData=new Dictionary<string,string>();player.m_customData[female?FemaleKey:Key]=Normalize(packed).ToString(CultureInfo.InvariantCulture);ReadAndPublish(player,female);}
  internal static int ReadAndPublish(Player player,bool female=false)
  {
   var nview=player!=null?player.m_nview:null;
   if(nview==null||!nview.IsValid())return Stored(player,female);
   var zdo=nview.GetZDO();
   int key=female?FemaleNetworkKey:NetworkKey;
   // The -1 default never equals a normalized value, so a missing field is written, and an
   // unchanged field is not rewritten.
   if(nview.IsOwner()&&player==Player.m_localPlayer){int value=Stored(player,female);if(zdo.GetInt(key,-1)!=value)zdo.Set(key,value);return value;}
   return Normalize(zdo.GetInt(key,0));
  }
  internal static void Apply(GameObject root,int packed,int modelIndex)
  {
   // Model 0 uses the male catalog and model 1 the female catalog; any other model is ignored.
   if(root==null||(modelIndex!=0&&modelIndex!=1))return;
   var state=root.GetComponent<LNE_TrollAccessoryState>();if(state==null)state=root.AddComponent<LNE_TrollAccessoryState>();
   state.Apply(Normalize(packed),modelIndex==1);
  }
  internal static bool HasPiece(Transform root,string name)
  {
   if(root==null||string.IsNullOrEmpty(name))return false;
   foreach(Transform candidate in root.GetComponentsInChildren<Transform>(true))if(string.Equals(candidate.name,name,StringComparison.OrdinalIgnoreCase)&&candidate.GetComponentInChildren<Renderer>(true)!=null)return true;return false;
  }
  /// <summary>
  /// Returns the requested choice if it is available, otherwise the first available choice,
  /// otherwise -1; for example, requested 1 with available {true,false,true} gives 0.
  /// </summary>
  internal static int ResolveChoice(int group,int requested,bool[] available){if(requested>=0&&requested<available.Length&&available[requested])return requested;for(int i=0;i<available.Length;i++)if(available[i])return i;return -1;}
  internal static void Selector(Transform parent,float x,float y,float width,Font font,int packed,Action<int> select,bool female=false)
  {
   var prefab=ObjectDB.instance!=null?ObjectDB.instance.GetItemPrefab("LNE_Troll"):null;
   var root=prefab!=null?prefab.transform.Find(female?"attach_female/attach_skin":"attach_male/attach_skin"):null;
   var catalog=female?FemaleNames:Names;
   string[] groupNames={LNE_Localization.Select("Colmillos","Tusks"),LNE_Localization.Select("Piercing","Piercing"),LNE_Localization.Select("Aretes","Earrings")};
   for(int g=0;g<catalog.Length;g++)
   {
    // A null name is never offered, an empty one always is, and a named one only if the prefab has
    // a rendered object with that name.
    int group=g;var options=new List<int>();for(int choice=0;choice<catalog[g].Length;choice++)if(catalog[g][choice]!=null&&(catalog[g][choice].Length==0||HasPiece(root,catalog[g][choice])))options.Add(choice);
    // A stored choice that is not offered shows as the first option; -1 means the group has none
    // and the row reads Unavailable.
    int current=Choice(packed,g);if(!options.Contains(current))current=options.Count>0?options[0]:-1;
    var go=new GameObject("TrollAccessory_"+g,typeof(RectTransform));go.transform.SetParent(parent,false);
    // Rows are anchored to the top centre and stacked 35 units apart, each 32 high.
    var r=(RectTransform)go.transform;r.anchorMin=r.anchorMax=new Vector2(0.5f,1f);r.pivot=new Vector2(0.5f,1f);r.anchoredPosition=new Vector2(x,y-g*35f);r.sizeDelta=new Vector2(width,32f);
    Label(go.transform,font,groupNames[g],0f,width*0.37f,new Color(0.68f,0.60f,0.45f),TextAnchor.MiddleLeft);
    // For the female model, tusk choice 0 reads Short instead of Original.
    string label=current<0?LNE_Localization.Select("No disponible","Unavailable"):(female&&g==0&&current==0)?LNE_Localization.Select("Cortos","Short"):LNE_Localization.Select(Labels[g][current],EnglishLabels[g][current]);
    Label(go.transform,font,label,width*.37f+24f,width*.63f-48f,new Color(.90f,.77f,.52f));
    for(int direction=0;direction<2;direction++)
    {
     int step=direction==0?-1:1;float localX=direction==0?width*.37f:width-24f;
     var arrow=Label(go.transform,font,direction==0?"‹":"›",localX,24f,new Color(.90f,.77f,.52f),TextAnchor.MiddleCenter);arrow.fontSize=22;arrow.raycastTarget=true;
     // Arrows are disabled unless there are at least two options to cycle through.
     var button=arrow.gameObject.AddComponent<Button>();button.targetGraphic=arrow;button.interactable=options.Count>1;
     // Cycles with wraparound through the offered choices rather than raw indices: with options
     // {0,2} at 0, going left gives (0-1+2)%2=1, so choice 2. The copied group is used because
     // every closure would share the single for-loop variable g.
     button.onClick.AddListener(()=>{int position=options.IndexOf(current);select(WithChoice(packed,group,options[(position+step+options.Count)%options.Count]));});
    }
   }
  }
  private static Text Label(Transform parent,Font font,string value,float x,float width,Color color,TextAnchor align=TextAnchor.MiddleCenter)
  {
   var go=new GameObject("Label",typeof(RectTransform),typeof(Text));go.transform.SetParent(parent,false);var r=(RectTransform)go.transform;r.anchorMin=r.anchorMax=new Vector2(0f,1f);r.pivot=new Vector2(0f,1f);r.anchoredPosition=new Vector2(x,0f);r.sizeDelta=new Vector2(width,32f);
   // Labels do not catch clicks; Selector turns raycastTarget back on for the arrow labels, which
   // serve as the button graphics.
   var text=go.GetComponent<Text>();text.font=font;text.fontSize=12;text.text=value;text.alignment=align;text.color=color;text.raycastTarget=false;return text;
  }
 }
 /// <summary>
 /// Per-character cache of troll accessory objects for one catalog, rebuilt when the model switches
 /// between male and female.
 /// </summary>
 internal sealed class LNE_TrollAccessoryState:MonoBehaviour
 {
  // Group dimensions stay in this state: tusks 3, piercing 3, earrings 5.
  private readonly List<GameObject>[][] _pieces={new List<GameObject>[3],new List<GameObject>[3],new List<GameObject>[5]};
  private int _lastPacked=-1;
  /// <summary>
  /// _female starts null, so the first Apply always initializes.
  /// </summary>
  private bool? _female;private string[][] _names;
  private void Initialize(bool female)
  {
   // Resetting _lastPacked makes the next Apply toggle the new catalog's objects even if the value
   // is unchanged.
   _female=female;_lastPacked=-1;_names=female?LNE_TrollAccessories.FemaleNames:LNE_TrollAccessories.Names;var found=GetComponentsInChildren<Transform>(true);
   for(int g=0;g<_pieces.Length;g++)for(int choice=0;choice<_pieces[g].Length;choice++)
   {
    _pieces[g][choice]=new List<GameObject>();
    string wanted=_names[g][choice];if(string.IsNullOrEmpty(wanted))continue;
    foreach(var candidate in found)if(string.Equals(candidate.name,wanted,StringComparison.OrdinalIgnoreCase)&&candidate.GetComponentInChildren<Renderer>(true)!=null)_pieces[g][choice].Add(candidate.gameObject);
   }
  }
  internal void Apply(int packed,bool female=false)
  {
   if(_female!=female)Initialize(female);
   if(_lastPacked==packed)return;_lastPacked=packed;
   for(int group=0;group<_pieces.Length;group++)
   {
    var available=new bool[_pieces[group].Length];
    // A choice is available if it is none (an empty name) or if objects were found for it; null
    // entries never are.
    for(int choice=0;choice<available.Length;choice++)available[choice]=_names[group][choice]!=null&&(_names[group][choice].Length==0||_pieces[group][choice].Count>0);
    int resolved=LNE_TrollAccessories.ResolveChoice(group,LNE_TrollAccessories.Choice(packed,group),available);
    // Activates only the resolved choice and changes only pieces whose state differs; a result of
    // -1 hides every piece in the group.
    for(int choice=0;choice<_pieces[group].Length;choice++)foreach(var piece in _pieces[group][choice])if(piece!=null&&piece.activeSelf!=(choice==resolved))piece.SetActive(choice==resolved);
   }
  }
 }
}
