/*
 * Stores position, rotation and scale offsets for equipment, keyed by race, model and slot, in a
 * JSON file, together with a per-item choice between two headwear kinds. It also adds a consumable
 * bottle that clears a player's locked race. LNE_EquipmentFitProfiles loads the whole document
 * with Load, validating every entry and rejecting duplicate keys, and answers lookups from two
 * in-memory dictionaries. Save and SaveHeadwearKind build modified copies of both dictionaries and
 * pass them to Commit, which writes the file and installs the copies only after the write
 * succeeds. The Harmony patch on Player.ConsumeItem lets the bottle be used only while a race is
 * locked, and tries the unlock after the stack has actually shrunk.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace ObleTo.Systems
{
    /// <summary>
    /// Serializable holder of three floats whose public fields the data contract serializer writes.
    /// Value builds a fresh Vector3 on each read.
    /// </summary>
    [DataContract] internal sealed class LNE_FitVector { [DataMember] public float x, y, z; internal LNE_FitVector() {} internal LNE_FitVector(Vector3 value){x=value.x;y=value.y;z=value.z;} internal Vector3 Value { get { return new Vector3(x,y,z); } } }
    /// <summary>
    /// One fit adjustment, identified by race, model, slot, scope and either item or type, plus the
    /// offsets to apply.
    /// </summary>
    [DataContract] internal sealed class LNE_EquipmentFitProfile
    {
        /// <summary>
        /// Valid accepts only "objeto" or "tipo" for scope, and the scope decides whether Key ends
        /// with item or type. Empty defaults fail Valid, so every string field must be filled
        /// before saving, even the one the key leaves out.
        /// </summary>
        [DataMember] public string race = "", slot = "", scope = "objeto", item = "", type = "";
        /// <summary>
        /// Valid accepts only 0 or 1.
        /// </summary>
        [DataMember] public int model;
        /// <summary>
        /// Valid and Limit enforce these inclusive ranges per axis: position -0.5..0.5, rotation
        /// -180..180, scale 0.25..2.5. The default values of zero, zero and one lie inside them.
        /// </summary>
        [DataMember] public LNE_FitVector position = new LNE_FitVector(Vector3.zero), rotation = new LNE_FitVector(Vector3.zero), scale = new LNE_FitVector(Vector3.one);
        /// <summary>
        /// Builds new vector objects, so edits on the copy never reach the original. Find,
        /// FindScope and Save rely on this to keep dictionary entries from being changed by
        /// callers.
        /// </summary>
        internal LNE_EquipmentFitProfile Copy() { return new LNE_EquipmentFitProfile { race=race, model=model, slot=slot, scope=scope, item=item, type=type, position=new LNE_FitVector(position.Value), rotation=new LNE_FitVector(rotation.Value), scale=new LNE_FitVector(scale.Value) }; }
        /// <summary>
        /// Joins the identity fields with newlines. Token rejects control characters, so a newline
        /// inside a field cannot make two different identities collide. With scope "tipo", two
        /// profiles that differ only in item share one key.
        /// </summary>
        internal string Key { get { return race+"\n"+model+"\n"+slot+"\n"+scope+"\n"+(scope=="tipo"?type:item); } }
        /// <summary>
        /// Every string field must pass Token, including the one the scope leaves out of Key. Each
        /// vector axis must lie in its range, and a null vector fails. Load applies this same check
        /// to every entry in the file.
        /// </summary>
        internal static bool Valid(LNE_EquipmentFitProfile p) { return p != null && Token(p.race) && (p.model == 0 || p.model == 1) && (p.slot == "casco" || p.slot == "mano_derecha" || p.slot == "mano_izquierda" || p.slot == "espalda_derecha" || p.slot == "espalda_izquierda") && (p.scope == "objeto" || p.scope == "tipo") && Token(p.item) && Token(p.type) && InRange(p.position,-.5f,.5f) && InRange(p.rotation,-180,180) && InRange(p.scale,.25f,2.5f); }
        /// <summary>
        /// Accepts 1 to 256 characters that are not all whitespace and include no control
        /// character.
        /// </summary>
        private static bool Token(string s) { if (s == null || string.IsNullOrWhiteSpace(s) || s.Length > 256) return false; foreach (char c in s) if (char.IsControl(c)) return false; return true; }
        private static bool InRange(LNE_FitVector v,float min,float max) { return v != null && v.x >= min && v.x <= max && v.y >= min && v.y <= max && v.z >= min && v.z <= max; }
        /// <summary>
        /// Matches when the keys are equal and each difference vector has a squared length below
        /// 1e-12, which means a length under 1e-6.
        /// </summary>
        internal bool SameValues(LNE_EquipmentFitProfile p) { return p != null && Key == p.Key && (position.Value-p.position.Value).sqrMagnitude < 1e-12f && (rotation.Value-p.rotation.Value).sqrMagnitude < 1e-12f && (scale.Value-p.scale.Value).sqrMagnitude < 1e-12f; }
        /// <summary>
        /// Uses invariant culture, rounds to at most four decimals and drops trailing zeros. For
        /// example, (0.5, 1.25, 0.123456) becomes "0.5 1.25 0.1235".
        /// </summary>
        internal static string Numbers(Vector3 v) { CultureInfo c=CultureInfo.InvariantCulture; return v.x.ToString("0.####",c)+" "+v.y.ToString("0.####",c)+" "+v.z.ToString("0.####",c); }
        /// <summary>
        /// Produces UTF-8 JSON for a single profile, using the same data contract as the saved
        /// document.
        /// </summary>
        internal static string Export(LNE_EquipmentFitProfile p) { DataContractJsonSerializer s=new DataContractJsonSerializer(typeof(LNE_EquipmentFitProfile)); using(MemoryStream m=new MemoryStream()){s.WriteObject(m,p);return Encoding.UTF8.GetString(m.ToArray());} }
        /// <summary>
        /// The modes match Limit: 0 uses the position range, 1 the rotation range, and any other
        /// value the scale range. Fine takes precedence over coarse. For example, mode 1 gives 0.1
        /// when fine is set, 5 when only coarse is set, and otherwise 1.
        /// </summary>
        internal static float Step(int mode,bool fine,bool coarse) { return mode==0 ? (fine?.0001f:(coarse?.01f:.001f)) : mode==1 ? (fine?.1f:(coarse?5:1)) : (fine?.001f:(coarse?.05f:.01f)); }
        /// <summary>
        /// Clamps each axis into the range Valid checks for that mode. For example, rotation (200,
        /// -10, -190) becomes (180, -10, -180).
        /// </summary>
        internal static Vector3 Limit(Vector3 v,int mode) { float min=mode==0?-.5f:(mode==1?-180:.25f), max=mode==0?.5f:(mode==1?180:2.5f); return new Vector3(Mathf.Clamp(v.x,min,max),Mathf.Clamp(v.y,min,max),Mathf.Clamp(v.z,min,max)); }
    }
    /// <summary>
    /// Marks one item's headwear as either "casco" or "capucha".
    /// </summary>
    [DataContract] internal sealed class LNE_HeadwearKindOverride
    {
        [DataMember] public string item = "", kind = "";
        /// <summary>
        /// The item follows the same rule as profile tokens: 1 to 256 characters, not all
        /// whitespace, no control characters. Any kind other than the two names fails.
        /// </summary>
        internal static bool Valid(LNE_HeadwearKindOverride entry)
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.item) || entry.item.Length > 256) return false;
            if (entry.kind != "casco" && entry.kind != "capucha") return false;
            foreach (char c in entry.item) if (char.IsControl(c)) return false;
            return true;
        }
    }
    /// <summary>
    /// Root of the saved file. Load accepts only version 1, rejects a missing profiles list and
    /// treats a missing headwear list as empty.
    /// </summary>
    [DataContract] internal sealed class LNE_EquipmentFitDocument { [DataMember] public int version=1; [DataMember] public List<LNE_EquipmentFitProfile> profiles=new List<LNE_EquipmentFitProfile>(); [DataMember] public List<LNE_HeadwearKindOverride> headwear=new List<LNE_HeadwearKindOverride>(); }
    /// <summary>
    /// Owns the file at Path and the in-memory copy of its contents. Lookups hand out copies, and
    /// both dictionaries are replaced whole, never edited in place, and only after a load or write
    /// succeeds.
    /// </summary>
    internal sealed class LNE_EquipmentFitProfiles
    {
        /// <summary>
        /// Profile keys are compared ordinally, so a difference in letter case in race or item
        /// gives a separate profile.
        /// </summary>
        internal readonly string Path; private Dictionary<string,LNE_EquipmentFitProfile> _profiles=new Dictionary<string,LNE_EquipmentFitProfile>(StringComparer.Ordinal);
        /// <summary>
        /// Item names are compared ignoring case, here and in Load, so two items differing only in
        /// case count as duplicates.
        /// </summary>
        private Dictionary<string, string> _headwear=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        internal LNE_EquipmentFitProfiles(string path){Path=path;}
        /// <summary>
        /// Returns a new dictionary on each call, so an enumeration already obtained does not see
        /// later saves.
        /// </summary>
        internal IEnumerable<KeyValuePair<string,string>> HeadwearKinds { get { return new Dictionary<string,string>(_headwear,StringComparer.OrdinalIgnoreCase); } }
        internal string HeadwearKind(string item) { string kind; return _headwear.TryGetValue(item,out kind) ? kind : null; }
        /// <summary>
        /// Ignores the identity's own scope: it tries the "objeto" key first, then the "tipo" key
        /// unless exactOnly is set. For example, if only a type profile is stored, Find returns a
        /// copy of it, while exactOnly returns null.
        /// </summary>
        internal LNE_EquipmentFitProfile Find(LNE_EquipmentFitProfile identity,bool exactOnly=false){LNE_EquipmentFitProfile q=identity.Copy();q.scope="objeto";LNE_EquipmentFitProfile p;if(_profiles.TryGetValue(q.Key,out p))return p.Copy();if(exactOnly)return null;q.scope="tipo";return _profiles.TryGetValue(q.Key,out p)?p.Copy():null;}
        /// <summary>
        /// Looks up only the key produced by the identity's current scope, with no fallback.
        /// </summary>
        internal LNE_EquipmentFitProfile FindScope(LNE_EquipmentFitProfile identity){LNE_EquipmentFitProfile p;return _profiles.TryGetValue(identity.Key,out p)?p.Copy():null;}
        /// <summary>
        /// On any failure the previous contents stay in memory, and the exception message is
        /// returned in error.
        /// </summary>
        internal bool Load(out string error)
        {
            // A missing file is not an error and empties both maps. Files larger than 4194304
            // bytes (4 MiB) are rejected before parsing.
            error=""; try{ if(!File.Exists(Path)){_profiles.Clear();_headwear.Clear();return true;} if(new FileInfo(Path).Length>4194304L) throw new InvalidDataException("Archivo de ajustes demasiado grande.");
                LNE_EquipmentFitDocument document;using(FileStream s=File.OpenRead(Path))document=(LNE_EquipmentFitDocument)new DataContractJsonSerializer(typeof(LNE_EquipmentFitDocument)).ReadObject(s);
                // Caps profiles at 10000, the same cap Commit checks. A single invalid or repeated
                // key rejects the whole file instead of skipping that entry.
                if(document==null||document.version!=1||document.profiles==null||document.profiles.Count>10000)throw new InvalidDataException("Formato de ajustes no compatible."); var dict=new Dictionary<string,LNE_EquipmentFitProfile>(StringComparer.Ordinal); foreach(var p in document.profiles){ if(!LNE_EquipmentFitProfile.Valid(p)||dict.ContainsKey(p.Key))throw new InvalidDataException("El archivo contiene ajustes invalidos o repetidos."); dict.Add(p.Key,p); }
                var headwear=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); if(document.headwear!=null){ if(document.headwear.Count>10000)throw new InvalidDataException("Demasiadas clasificaciones de capuchas.");
                    foreach(var h in document.headwear)
                    {
                        if(!LNE_HeadwearKindOverride.Valid(h)||headwear.ContainsKey(h.item))throw new InvalidDataException("Clasificaciones de casco/capucha invalidas o repetidas.");
                        headwear.Add(h.item,h.kind);
                    } } _profiles=dict;_headwear=headwear;return true;
            }catch(Exception e){error=e.Message;return false;}
        }
        /// <summary>
        /// Works on a copy of the profiles. Remove drops the key and does not fail if it is absent;
        /// otherwise the stored copy replaces any profile with the same Key. Headwear goes to
        /// Commit unchanged, as a copy.
        /// </summary>
        internal bool Save(LNE_EquipmentFitProfile profile,bool remove,out string error){error=""; if(!LNE_EquipmentFitProfile.Valid(profile)){error="El ajuste contiene valores invalidos.";return false;} var n=new Dictionary<string,LNE_EquipmentFitProfile>(_profiles,StringComparer.Ordinal); if(remove)n.Remove(profile.Key);else n[profile.Key]=profile.Copy();return Commit(n,new Dictionary<string,string>(_headwear,StringComparer.OrdinalIgnoreCase),out error);}
        internal bool SaveHeadwearKind(string item,string kind,out string error)
        {
            // A null kind means remove. It is validated as "casco" only so that the item check
            // still runs, and any other kind must be one of the two names.
            LNE_HeadwearKindOverride entry=new LNE_HeadwearKindOverride{item=item,kind=kind==null?"casco":kind}; if(!LNE_HeadwearKindOverride.Valid(entry)){error="Clasificacion de casco/capucha invalida.";return false;}
            Dictionary<string,string> nextKinds=new Dictionary<string,string>(_headwear,StringComparer.OrdinalIgnoreCase); if(kind==null)nextKinds.Remove(item);else nextKinds[item]=kind;
            return Commit(new Dictionary<string,LNE_EquipmentFitProfile>(_profiles,StringComparer.Ordinal),nextKinds,out error);
        }
        /// <summary>
        /// Writes the full document to Path plus ".tmp", then moves it into place. File.Replace
        /// keeps the previous file as Path plus ".bak", and a first save simply moves the temp
        /// file. Entries are sorted by ordinal key and by item ignoring case, so the same data is
        /// always written in the same order. On failure the temp file is deleted if possible and
        /// memory is left unchanged.
        /// </summary>
        private bool Commit(Dictionary<string,LNE_EquipmentFitProfile> next,Dictionary<string,string> kinds,out string error)
        {
            // This 10000 cap is the same one Load checks.
            error=""; if(next.Count>10000||kinds.Count>10000){error="Demasiados ajustes guardados.";return false;} string temp=Path+".tmp"; try{
                List<LNE_EquipmentFitProfile> values=new List<LNE_EquipmentFitProfile>(next.Values); values.Sort(delegate(LNE_EquipmentFitProfile a,LNE_EquipmentFitProfile b){return StringComparer.Ordinal.Compare(a.Key,b.Key);});
                List<LNE_HeadwearKindOverride> hw=new List<LNE_HeadwearKindOverride>(); foreach(var kv in kinds)hw.Add(new LNE_HeadwearKindOverride{item=kv.Key,kind=kv.Value}); hw.Sort(delegate(LNE_HeadwearKindOverride a,LNE_HeadwearKindOverride b){return StringComparer.OrdinalIgnoreCase.Compare(a.item,b.item);});
                // Creates the target directory first, because opening the temp file fails if the
                // directory does not exist.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))); using(FileStream s=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None))new DataContractJsonSerializer(typeof(LNE_EquipmentFitDocument)).WriteObject(s,new LNE_EquipmentFitDocument{profiles=values,headwear=hw}); if(File.Exists(Path))File.Replace(temp,Path,Path+".bak");else File.Move(temp,Path);_profiles=next;_headwear=kinds;return true;
            }catch(Exception e){error=e.Message;try{if(File.Exists(temp))File.Delete(temp);}catch{} return false;}
        }
    }

    /// <summary>
    /// Recognizes the reset bottle and turns its consumption into a race unlock.
    /// </summary>
    internal static class LNE_RaceResetBottleSystem
    {
        private const string ResetBottlePrefabName = "LNE_Botlereset";

        /// <summary>
        /// Compares the drop prefab name or the shared item name with the constant, ignoring case.
        /// A null part compares as not equal.
        /// </summary>
        internal static bool IsResetBottle(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            if (string.Equals(item.m_dropPrefab?.name, ResetBottlePrefabName, StringComparison.OrdinalIgnoreCase)) return true;
            return string.Equals(item.m_shared?.m_name, ResetBottlePrefabName, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Falls back when there is no localization instance, when the lookup throws or returns
        /// blank text, or when it returns the key itself unchanged.
        /// </summary>
        private static string L(string key, string fallback)
        {
            try { if (Localization.instance != null) { string v = Localization.instance.Localize(key); if (!string.IsNullOrWhiteSpace(v) && !string.Equals(v, key, StringComparison.OrdinalIgnoreCase)) return v; } } catch {}
            return fallback;
        }

        /// <summary>
        /// Runs first among prefixes. Prefix screens the use and records the stack size in __state,
        /// and Postfix unlocks only if that stack actually dropped.
        /// </summary>
        [HarmonyPatch(typeof(Player), "ConsumeItem")]
        private static class ConsumeResetBottlePatch
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Player __instance, ref Inventory inventory, ItemDrop.ItemData item, ref bool __result, out int __state)
            {
                __state = 0;
                // Other items pass through untouched. A null inventory argument is replaced with
                // the player's own, and through ref the original method receives it.
                if(!IsResetBottle(item))return true; inventory=inventory??__instance?.GetInventory();
                // Returns false and skips the original for a non-local or dead player, a missing
                // inventory, an item not in it, or an empty stack.
                if(__instance==null||__instance!=Player.m_localPlayer||__instance.IsDead()||inventory==null||!inventory.ContainsItem(item)||item.m_stack<=0){__result=false;return false;}
                // Without a locked race the bottle is kept and the player is told why.
                if(!ObleTo.UI.LNE_RaceLockSystem.HasLockedRace(__instance))
                {
                    __instance.Message(MessageHud.MessageType.Center,LNE_RaceResetBottleSystem.L("$lne_racelock_no_locked_race","No tenías linaje bloqueado."),0,null);
                    __result=false;
                    return false;
                }
                // A positive __state tells Postfix that Prefix let the consume proceed; a zero
                // left from any other path makes Postfix do nothing.
                __state=item.m_stack;
                return true;
            }
            private static void Postfix(Player __instance, Inventory inventory, ItemDrop.ItemData item, bool __result, int __state)
            {
                // Consumption counts as confirmed when the item left the inventory or its stack
                // fell below the saved size. For example, saved 3 with 2 left proceeds, while 3
                // left returns. A false result from the original also skips the unlock.
                if(__state<=0||__result==false||inventory==null||(inventory.ContainsItem(item)&&item.m_stack>=__state))return;
                // The outcome chooses between the success message and the failure message.
                bool unlocked=ObleTo.UI.LNE_RaceLockSystem.AdminUnlockLocalRace(__instance,true,false);
                __instance.Message(MessageHud.MessageType.Center,LNE_RaceResetBottleSystem.L(unlocked?"$lne_racelock_old_race_removed":"$lne_racelock_bottle_consumed_cant_unlock",unlocked?"Tu raza anterior fue eliminada. Ya puedes elegir una nueva.":"Se consumió la botella, pero no se pudo desbloquear la raza."),0,null);
            }
        }
    }
}
