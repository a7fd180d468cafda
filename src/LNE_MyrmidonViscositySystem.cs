/*
 * Runs a mana-like pool called viscosity (0 to 100) and three abilities that spend it, for players
 * whose race prefab is the Myrmidon or the Naga prefab. A Harmony postfix on Player.Update drives
 * everything on the local client: UpdateLocal regenerates the pool from the surroundings, reads
 * the H and V keys, casts puddle, spit or skin, and refreshes the HUD, while TickWorld manages
 * visuals for all players and applies slows to monsters this client owns. Each cast is replayed on
 * other clients by sending a semicolon-separated payload through the player's relay component,
 * which Receive parses and turns into the same puddle, spit or skin visuals. Which abilities are
 * unlocked, and how strong they are, depends on a boss tier that is worked out from per-player
 * defeat flags. The remaining patches add the war-slime damage bonus, the skin's damage reduction,
 * forced slipping, slower attacks for slimed players, and eating raw fish.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Reflection; using System.Text; using BepInEx.Configuration; using HarmonyLib; using UnityEngine; using UnityEngine.UI; namespace ObleTo {
/// <summary>
/// Most scalar statics describe only the local player (pool, cooldowns, timers), while the
/// dictionaries further down are keyed per character or per ZDOID so they can hold state for
/// everyone in view.
/// </summary>
internal static class LNE_MyrmidonViscositySystem {
 /// <summary>
 /// IsMyrmidonRace compares against both prefab names, ignoring case, so either race counts as a
 /// Myrmidon for every check in this class.
 /// </summary>
 internal const string RacePrefab="LNE_Mirmidon"; internal const string NagaPrefab="LNE_Naga"; internal const string RpcFx="LNE_Myrmidon_Fx_V1"; internal const string CompendiumLabel="Viscosidad abisal / Abyssal viscosity";
 /// <summary>
 /// ViscosityMax caps the pool and is also used as the fill sprite's pixels-per-unit; HoldThreshold
 /// (0.3) is the V hold time and is reused as the slip window, the dry-regen fallback, the old-skin
 /// fade and the push-force multiplier under the skin.
 /// </summary>
 const float ViscosityMax=100f,HoldThreshold=.3f; const string ViscosityKey="LNE_MyrmidonViscosity";
 /// <summary>
 /// Ready times in Time.time seconds; an ability may fire once Time.time is at least the stored
 /// value, so 0 means it is ready.
 /// </summary>
 static float _puddleReadyAt,_spitReadyAt,_skinReadyAt;
 /// <summary>
 /// _skinUntil of 0 means no skin is active; _warUntil is pushed 0.4 s ahead on every frame spent
 /// inside a puddle; _vHoldDone marks that the current V press has already fired the skin.
 /// </summary>
 static bool _vHoldDone; static float _skinUntil,_slipUntil,_warUntil,_nextFish,_regenNow;
 static GameObject _skinVisual;
 /// <summary>
 /// The tier is cached for one player for 1 s, so several calls in one frame (HUD, cast, damage
 /// patch) do not re-read the custom data each time.
 /// </summary>
 static Player _tierPlayer; static int _tierCache; static float _tierCacheUntil;
 /// <summary>
 /// A value of 0 means the raycast layer mask has not been built yet; AimPoint fills it in on first
 /// use.
 /// </summary>
 static int _aimMask;
 /// <summary>
 /// Reflection handle for object.MemberwiseClone, looked up once and used to shallow-copy the
 /// cooked fish's shared data.
 /// </summary>
 static MethodInfo _memberwiseClone;
 /// <summary>
 /// HUD widgets are created once by EnsureHud and only updated afterwards; all of them stay null
 /// until Hud.instance exists.
 /// </summary>
 static GameObject _hud; static RectTransform _fillRect; static Image _fill; static Text _tierText,_viscText,_statusText;
 static Image _iconPuddle,_iconSpit,_iconSkin; static Text _statePuddle,_stateSpit,_stateSkin;
 /// <summary>
 /// _nextHud limits UI refreshes to 10 per second; _hudWarned makes sure a HUD exception is logged
 /// only once.
 /// </summary>
 static float _nextHud; static Sprite _fillSprite; static bool _hudWarned;
 /// <summary>
 /// When the config entry is not bound, the keys fall back to H (puddle) and V (spit tap, skin
 /// hold).
 /// </summary>
 static KeyCode PuddleKey=>LNE_MyrmidonViscosityConfig.PuddleKey?.Value??KeyCode.H;
 static KeyCode SlimeKey=>LNE_MyrmidonViscosityConfig.SlimeKey?.Value??KeyCode.V;
 /// <summary>
 /// Each Cfg overload returns the fallback when the entry is null, so the system still works before
 /// config binding has run.
 /// </summary>
 static float Cfg(ConfigEntry<float> entry,float fallback)=>entry!=null?entry.Value:fallback;
 static int Cfg(ConfigEntry<int> entry,int fallback)=>entry!=null?entry.Value:fallback;
 static bool Cfg(ConfigEntry<bool> entry,bool fallback)=>entry!=null?entry.Value:fallback;
 /// <summary>
 /// Clamps the tier to a valid index into defaults, then uses the config entry at that index if it
 /// exists, otherwise the default; for example, tier 4 with no config gives DefPuddleRadius[4] = 5,
 /// and tier 12 is clamped to index 8.
 /// </summary>
 static float Curve(ConfigEntry<float>[] entries,float[] defaults,int tier)
 {int i=Mathf.Clamp(tier,0,defaults.Length-1);return entries!=null&&i<entries.Length&&entries[i]!=null?entries[i].Value:defaults[i];}
 /// <summary>
 /// Unlock thresholds are compared with tier &gt;= unlock, and BossName(unlock) names the boss that
 /// grants them.
 /// </summary>
 static int PuddleUnlock=>Cfg(LNE_MyrmidonViscosityConfig.PuddleUnlockTier,1);
 static int SpitUnlock=>Cfg(LNE_MyrmidonViscosityConfig.SpitUnlockTier,2);
 static int SkinUnlock=>Cfg(LNE_MyrmidonViscosityConfig.SkinUnlockTier,2);
 static int SwampBoostUnlock=>Cfg(LNE_MyrmidonViscosityConfig.SwampBoostTier,3);
 static int SplashUnlock=>Cfg(LNE_MyrmidonViscosityConfig.SplashTier,6);
 static int CostUnlock=>Cfg(LNE_MyrmidonViscosityConfig.CostTier,8);
 internal static readonly Color SlimeDeep=new Color(.04f,.30f,.28f,1), SlimeTeal=new Color(.16f,.72f,.60f,1), SlimeGlow=new Color(.42f,1f,.84f,1), SlimeFoam=new Color(.82f,1f,.95f,1);
 /// <summary>
 /// Each table has nine entries, one per tier 0..8, which is the range GetBossTier clamps to.
 /// </summary>
 internal static readonly float[] DefPuddleRadius={4,4,4,4,5,5,5,6,6}; internal static readonly float[] DefPuddleDuration={8,8,8,8,10,10,10,12,12}; internal static readonly float[] DefPuddleSlow={.3f,.3f,.3f,.45f,.45f,.45f,.45f,.5f,.5f}; internal static readonly float[] DefWarDamage={.15f,.15f,.15f,.15f,.15f,.25f,.25f,.25f,.25f}; internal static readonly float[] DefSkinDuration={10,10,10,10,10,10,14,14,14};
 static float PuddleRadius(int tier)=>Curve(LNE_MyrmidonViscosityConfig.PuddleRadius,DefPuddleRadius,tier);
 static float PuddleDuration(int tier)=>Curve(LNE_MyrmidonViscosityConfig.PuddleDuration,DefPuddleDuration,tier);
 static float PuddleSlow(int tier)=>Curve(LNE_MyrmidonViscosityConfig.PuddleSlow,DefPuddleSlow,tier);
 static float WarDamage(int tier)=>Curve(LNE_MyrmidonViscosityConfig.WarDamage,DefWarDamage,tier);
 static float SkinDuration(int tier)=>Curve(LNE_MyrmidonViscosityConfig.SkinDuration,DefSkinDuration,tier);
 /// <summary>
 /// Below CostUnlock the factor is 1; from that tier on, costs are multiplied by DeepNorthCost
 /// clamped to 0.1..1, so the default 0.8 turns a 35 puddle cost into 28.
 /// </summary>
 static float CostScale(int tier)=>tier>=CostUnlock?Mathf.Clamp(Cfg(LNE_MyrmidonViscosityConfig.DeepNorthCost,.8f),.1f,1f):1f;
 static float PuddleCost(int tier)=>Cfg(LNE_MyrmidonViscosityConfig.PuddleCost,35f)*CostScale(tier);
 static float SpitCost(int tier)=>Cfg(LNE_MyrmidonViscosityConfig.SpitCost,20f)*CostScale(tier);
 static float SkinCost(int tier)=>Cfg(LNE_MyrmidonViscosityConfig.SkinCost,30f)*CostScale(tier);
 /// <summary>
 /// A slimed player's attack animation speed factor: the configured slow is clamped to 0..0.8, so
 /// the default 0.2 gives 0.8 and the factor never drops below 0.2.
 /// </summary>
 static float AttackFactor=>1f-Mathf.Clamp(Cfg(LNE_MyrmidonViscosityConfig.EmbabadoAttackSlow,.2f),0f,.8f);
 /// <summary>
 /// BossTokens and VentureKeys are parallel arrays: index i is checked by HasBoss and sets mask bit
 /// i+1, and the unlock tiers shown by BossName use the same numbering starting at 1.
 /// </summary>
 static readonly string[] BossTokens={"Eikthyr","Elder","Bonemass","Moder","Yagluth","Queen","Fader","DeepNorth"};
 static readonly string[] VentureKeys={"defeated_eikthyr","defeated_gdking","defeated_bonemass","defeated_dragon","defeated_goblinking","defeated_queen","defeated_fader","defeated_frozenking_p3"};
 /// <summary>
 /// The first of these clip names that LNE_RaceOneShotAnimation.FindClip resolves is played as the
 /// cast animation.
 /// </summary>
 static readonly string[] CastClipNames={"LNE_Draenei_NaaruCast","LNE_HighElf_ArcaneRelease","HumanM@MagicAttackDirect1H01_L","HumanM_MagicAttackDirect1H01_L"};
 /// <summary>
 /// Base damage at level zero is passed to LNE_RaceProgression.AbilityDamage together with the
 /// player's current boss tier and the Unarmed skill.
 /// </summary>
 static float Power(Player player,float levelZero)=>LNE_RaceProgression.AbilityDamage(levelZero,GetBossTier(player),player,Skills.SkillType.Unarmed);
 /// <summary>
 /// A null player is never a Myrmidon; otherwise the race comes from CurrentRacePrefab.
 /// </summary>
 internal static bool IsMyrmidon(Player player)=>player!=null&&IsMyrmidonRace(CurrentRacePrefab(player));
 internal static bool IsMyrmidonRace(string prefab)=>string.Equals(prefab,RacePrefab,StringComparison.OrdinalIgnoreCase)||string.Equals(prefab,NagaPrefab,StringComparison.OrdinalIgnoreCase);
 static string CurrentRacePrefab(Player player)
 {
  // Returns an empty string when no source gives a name, and an empty string matches neither race.
  if(player==null)return "";
  // Three sources are tried in order: the race stamped in custom data, the equipped race item's
  // drop prefab, then the race string on the network ZDO. Each is wrapped separately so a failure
  // falls through to the next, and the first non-blank value wins.
  try{if(player.m_customData!=null&&player.m_customData.TryGetValue("LNE_CurrentRacePrefab",out string stamped)&&!string.IsNullOrWhiteSpace(stamped))return CleanName(stamped);}catch{}
  try{ObleTo.Systems.LNE_RacialEquipment equipment=player.GetComponent<ObleTo.Systems.LNE_RacialEquipment>();if(equipment?.CurrentRaceItem?.m_dropPrefab!=null)return CleanName(equipment.CurrentRaceItem.m_dropPrefab.name);}catch{}
  try{if(player.m_nview!=null&&player.m_nview.IsValid()){string prefab=player.m_nview.GetZDO()?.GetString(ObleTo.Systems.LNE_RacialEquipment.ZdoRacePrefabHash,"")??"";if(!string.IsNullOrWhiteSpace(prefab))return CleanName(prefab);}}catch{}
  return "";
 }
 /// <summary>
 /// Strips the "(Clone)" suffix (seven characters) Unity adds to instances, so "LNE_Naga(Clone)"
 /// becomes "LNE_Naga".
 /// </summary>
 static string CleanName(string value){string result=(value??"").Trim();if(result.EndsWith("(Clone)",StringComparison.OrdinalIgnoreCase))result=result.Substring(0,result.Length-7).Trim();return result;}
 internal static int GetBossTier(Player player)
 {
  if(player==null)return 0;
  // The cache is reused only for the same player within 1 s; a different player always forces a
  // recompute.
  if(player==_tierPlayer&&Time.time<_tierCacheUntil)return _tierCache;
  int mask=0;
  // Each defeated boss sets its own bit, so defeating bosses out of order still sets exactly the
  // matching bits before TierFromMask converts the mask.
  for(int i=0;i<BossTokens.Length;i++){if(HasBoss(player,i))mask|=LNE_RaceProgression.MaskBit(i+1);}
  // Clamped to 0..8 so the tier always indexes the nine-entry tables safely.
  int tier=Mathf.Clamp(LNE_RaceProgression.TierFromMask(mask),0,8);
  _tierPlayer=player; _tierCache=tier; _tierCacheUntil=Time.time+1f;
  return tier;
 }
 /// <summary>
 /// A boss counts if either a personal key "LNE_Mirmidon_&lt;token&gt;" or the matching entry in
 /// the shared private-key list is present.
 /// </summary>
 static bool HasBoss(Player player,int index)=>HasPersonal(player,"LNE_Mirmidon_"+BossTokens[index])||HasVenture(player,VentureKeys[index]);
 static bool HasPersonal(Player player,string key)
 {
  if(player?.m_customData==null||string.IsNullOrWhiteSpace(key))return false;
  // Any non-blank value counts as defeated, except "0" and "false" (in any case).
  return player.m_customData.TryGetValue(key,out string value)&&!string.IsNullOrWhiteSpace(value)&&value!="0"&&!value.Equals("false",StringComparison.OrdinalIgnoreCase);
 }
 static bool HasVenture(Player player,string key)
 {
  // The last boss is not read from the key list; the Deep North progress system decides it.
  if(key=="defeated_frozenking_p3")return LNE_DeepNorthProgress.HasPrivateCredit(player);
  if(player?.m_customData==null||string.IsNullOrWhiteSpace(key))return false;
  // VV_PrivateKeys holds a comma-separated list; each entry is trimmed and compared ignoring case,
  // so " Defeated_Bonemass" matches "defeated_bonemass".
  try{if(!player.m_customData.TryGetValue("VV_PrivateKeys",out string keys)||string.IsNullOrWhiteSpace(keys))return false;foreach(string entry in keys.Split(','))if(string.Equals(entry?.Trim(),key,StringComparison.OrdinalIgnoreCase))return true;}catch{}
  return false;
 }
 // --- daño seguro ---
 internal static bool CanDamage(Player attacker,Character target)
 {
  // Rejects self, dead and tamed targets; any other non-player can be hit, but a player can be hit
  // only when both sides have PvP on. An exception while checking PvP counts as "cannot damage".
  if(attacker==null||target==null||target==attacker||target.IsDead())return false;
  try{if(target.IsTamed())return false;}catch{}
  if(!(target is Player enemy))return true;
  try{return attacker.IsPVPEnabled()&&enemy.IsPVPEnabled();}catch{return false;}
 }
 /// <summary>
 /// True only for two distinct, non-null players who both have PvP enabled; errors count as false.
 /// </summary>
 static bool BothPvp(Player a,Player b)
 {
  if(a==null||b==null||a==b)return false;
  try{return a.IsPVPEnabled()&&b.IsPVPEnabled();}catch{return false;}
 }
 /// <summary>
 /// Players are never counted as mobs here, and tamed creatures are excluded; with no owner every
 /// untamed mob counts, and if BaseAI throws the mob is treated as an enemy.
 /// </summary>
 static bool IsEnemyOf(Character mob,Player owner)
 {
  if(mob==null||mob is Player)return false;
  try{if(mob.IsTamed())return false;return owner==null||BaseAI.IsEnemy(mob,owner);}
  catch{return true;}
 }
 /// <summary>Llamado desde el transpiler de Character.UpdateWalking: si estás embabado, patinas siempre.</summary>
 public static bool ForceSlip(bool slipping,Character character)=>slipping||
  (_slipUntil>Time.time&&character!=null&&character==Player.m_localPlayer);
 // =====================================================================
 //  ESTADO LOCAL (lo lleva solo el dueño)
 // =====================================================================
 static void UpdateLocal(Player player)
 {
  // Runs every frame for the local player only. Slime handling comes before the race check because
  // non-Myrmidon players must still react to enemy puddles.
  bool myrmidon=IsMyrmidon(player);bool alive=!player.IsDead();
  UpdateLocalSlime(player,myrmidon,alive);
  // HUD errors are caught separately and logged once, so a broken UI does not stop regen or
  // abilities.
  try{ EnsureHud();UpdateHud(player,myrmidon&alive); }
  catch(Exception e){ WarnHud(e); }
  if(!myrmidon||!alive)
  {
   // When the player is not a Myrmidon or is dead, an active skin is ended and the removal is
   // broadcast, and a half-finished V press is discarded.
   if(_skinUntil>0)EndSkin(player,send:true);
   _vDown=-1;
   return;
  }
  // Seguro anti-borrado de mod: se carga lo guardado UNA vez por personaje.
  if(_loadedFor!=player){_loadedFor=player;double saved=GetData(player,ViscosityKey);if(saved>0)_viscosity=Mathf.Clamp((float)saved,0f,ViscosityMax);}
  // The order matters: regen, then skin expiry, then fishing, then input, so a cast in this frame
  // sees this frame's regen.
  int tier=GetBossTier(player);
  UpdateViscosity(player,tier);
  UpdateSkin(player);
  UpdateFishing(player);
  HandleInput(player,tier);
  // Saves every 3 s, and also from the OnDestroy patch, so at most a few seconds of pool changes
  // can be lost.
  if(Time.time>=_nextSave){_nextSave=Time.time+3f;SaveViscosity(player);}
 }
 static float _nextSave;
 /// <summary>
 /// Writes only for Myrmidons, with a floor of 0.01 (see the load rule in UpdateLocal).
 /// </summary>
 static void SaveViscosity(Player player){if(player!=null&&IsMyrmidon(player))SetData(player,ViscosityKey,Mathf.Max(.01f,_viscosity));}
 /// <summary>
 /// Checks every live puddle that covers the player. A Myrmidon inside any puddle, whoever owns it,
 /// gets war slime; a non-Myrmidon is slimed only when both they and the puddle owner have PvP on.
 /// </summary>
 static void UpdateLocalSlime(Player player,bool myrmidon,bool alive)
 {
  if(!alive)return;
  Vector3 here=player.transform.position;
  bool inWar=false;bool slimed=false;
  for(int i=0;i<LNE_MyrmidonPuddle.Active.Count;i++)
  {
   LNE_MyrmidonPuddle puddle=LNE_MyrmidonPuddle.Active[i];
   if(puddle==null||puddle.Ending||!puddle.Contains(here))continue;
   inWar=true;
   if(!myrmidon&&BothPvp(puddle.Owner,player))slimed=true;
  }
  if(myrmidon&&inWar)
  {
   // The message appears only when the war window had already lapsed, which means on entering a
   // puddle, not on every frame.
   if(_warUntil<=Time.time)player.Message(MessageHud.MessageType.TopLeft,T("¡Baba de guerra!","War slime!"),0,null);
   // _warUntil is refreshed with 0.4 s of slack and the effect with 0.6 s, so both fade shortly
   // after the player leaves the puddle.
   _warUntil=Time.time+.4f;ApplyEffect(player,WarEffect(),.6f);
  }
  if(slimed)
  {
   if(_embabadoUntil<=Time.time)player.Message(MessageHud.MessageType.TopLeft,T("¡Estás embabado! Patinas y atacas más lento.","You are slimed! You slip and attack slower."),0,null);
   // Slipping lasts only 0.3 s past the last frame spent inside, but the attack slow lingers for
   // EmbabadoLinger (default 3 s, never below 0.3).
   _slipUntil=Time.time+HoldThreshold;
   float linger=Mathf.Max(HoldThreshold,Cfg(LNE_MyrmidonViscosityConfig.EmbabadoLinger,3f));
   // Max keeps a longer slow, for example from a spit hit, from being cut short.
   _embabadoUntil=Mathf.Max(_embabadoUntil,Time.time+linger);
   ApplyEffect(player,EmbabadoEffect(),Mathf.Max(.5f,_embabadoUntil-Time.time));
   ShowDrip(player,linger);
  }
 }
 static float _embabadoUntil;
 /// <summary>
 /// Only the strongest single source counts (dry, wet, swamp, water), and standing in a puddle adds
 /// its bonus on top. Example: swimming in a swamp at tier 3 or higher gives swamp 1.5×2 = 3, water
 /// 3 is not greater so the label stays SWAMP, and inside a puddle it becomes 3+2 = 5/s, filling
 /// 0→100 in 20 s.
 /// </summary>
 static void UpdateViscosity(Player player,int tier)
 {
  // Dry regen is clamped at 0 or above and falls back to 0.3; the other sources replace it only
  // when they are strictly greater.
  float gain=Mathf.Max(0f,Cfg(LNE_MyrmidonViscosityConfig.RegenDry,HoldThreshold));
  string what=T("SECO","DRY");
  bool swimming=false,wet=false,swamp=false;
  try{swimming=player.IsSwimming()||player.InWater();}catch{}
  try{wet=player.GetSEMan()!=null&&player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet);}catch{}
  // Rain counts as wet only when the player is not under shelter.
  try{if(!wet&&EnvMan.IsWet()&&!player.InShelter())wet=true;}catch{}
  try{swamp=player.GetCurrentBiome()==Heightmap.Biome.Swamp;}catch{}
  if(wet){float v=Cfg(LNE_MyrmidonViscosityConfig.RegenWet,1.2f);if(v>gain){gain=v;what=T("MOJADO","WET");}}
  if(swamp){float v=Cfg(LNE_MyrmidonViscosityConfig.RegenSwamp,1.5f)*(tier>=SwampBoostUnlock?2f:1f);if(v>gain){gain=v;what=T("PANTANO","SWAMP");}}
  if(swimming){float v=Cfg(LNE_MyrmidonViscosityConfig.RegenWater,3f);if(v>gain){gain=v;what=T("EN EL AGUA","IN WATER");}}
  if(_warUntil>Time.time){gain+=Mathf.Max(0f,Cfg(LNE_MyrmidonViscosityConfig.RegenInPuddle,2f));what+=T(" + BABA"," + SLIME");}
  // These values are stored only for the HUD status line.
  _regenNow=gain;_regenLabel=what;
  // The per-second rate is scaled by the frame time and capped at 100.
  _viscosity=Mathf.Min(ViscosityMax,_viscosity+gain*Time.deltaTime);
 }
 /// <summary>
 /// Zero or negative amounts are ignored; the result is capped at ViscosityMax.
 /// </summary>
 static void Gain(float amount){if(amount>0)_viscosity=Mathf.Min(ViscosityMax,_viscosity+amount);}
 /// <summary>
 /// A negative amount fills the pool to max; any other amount is clamped to 0..100. All three ready
 /// times are set to 0 so every ability is usable at once, and the new value is saved straight
 /// away.
 /// </summary>
 internal static bool TryFillViscosityForAdmin(Player player,float amount,out float value)
 {
  value=0f;if(player==null||!IsMyrmidon(player))return false;
  _viscosity=Mathf.Clamp(amount<0f?ViscosityMax:amount,0f,ViscosityMax);
  float now=0f;_skinReadyAt=_spitReadyAt=_puddleReadyAt=now;
  value=_viscosity;SaveViscosity(player);return true;
 }
 // =====================================================================
 //  INPUT
 // =====================================================================
 static void HandleInput(Player player,int tier)
 {
  // H fires on key down. V is a small state machine: _vDown is -1 when idle, a press stores the
  // time, releasing before 0.3 s spits, and holding for 0.3 s casts the skin once, after which the
  // release does nothing.
  bool blocked=GameplayInputBlocked();
  if(!blocked&&Input.GetKeyDown(PuddleKey))TryPuddle(player,tier);
  if(_vDown<0)
  {
   // A blocked UI stops a V press from being registered.
   if(!blocked&&Input.GetKeyDown(SlimeKey)){_vDown=Time.time;_vHoldDone=false;}
  }
  else if(!Input.GetKey(SlimeKey))
  {
   // The release always resets the state, even when input is blocked, so V cannot stay stuck in
   // the pressed state.
   bool tapped=!_vHoldDone;_vDown=-1;
   if(tapped&&!blocked)TrySpit(player,tier);
  }
  else if(!_vHoldDone&&Time.time-_vDown>=HoldThreshold){_vHoldDone=true;if(!blocked)TrySkin(player,tier);}
 }
 /// <summary>
 /// The failure message names the unlocking boss; for example, the spit's unlock of 2 gives
 /// "awakens after defeating The Elder".
 /// </summary>
 static bool CheckUnlock(Player player,int tier,int unlock,string es,string en)
 {
  if(tier>=unlock)return true;
  player.Message(MessageHud.MessageType.Center,T(es,en)+T(" despierta al derrotar a "," awakens after defeating ")+BossName(unlock)+".",0,null);
  return false;
 }
 static bool CheckReady(Player player,float readyAt,string es,string en)
 {
  if(Time.time>=readyAt)return true;
  // The remaining time is rounded up, so 0.2 s left shows "1 s".
  player.Message(MessageHud.MessageType.Center,T(es,en)+T(" en recarga: "," cooldown: ")+Mathf.CeilToInt(readyAt-Time.time).ToString()+" s.",0,null);
  return false;
 }
 static bool CheckViscosity(Player player,float cost)
 {
  // The 0.001 tolerance lets a pool that drifted to 34.9996 still pay a cost of 35.
  if(_viscosity+.001f>=cost)return true;
  player.Message(MessageHud.MessageType.Center,T("Te falta Viscosidad (","Not enough Viscosity (")+Mathf.FloorToInt(_viscosity).ToString()+" / "+Mathf.CeilToInt(cost).ToString()+T("). Mójate, nada o ve al pantano.","). Get wet, swim or go to the swamp."),0,null);
  return false;
 }
 // =====================================================================
 //  HABILIDADES
 // =====================================================================
 static void TryPuddle(Player player,int tier)
 {
  // Unlock, cooldown and cost are checked in that order, and the cost is deducted and the cooldown
  // started only after all three pass, so a refused cast costs nothing.
  if(!CheckUnlock(player,tier,PuddleUnlock,"El Charco de baba","The Slime Puddle"))return;
  if(!CheckReady(player,_puddleReadyAt,"Charco de baba","Slime Puddle"))return;
  float cost=PuddleCost(tier);
  if(!CheckViscosity(player,cost))return;
  _viscosity-=cost;_puddleReadyAt=Time.time+Cfg(LNE_MyrmidonViscosityConfig.PuddleCooldown,20f);
  // The slow is clamped to 0.9 so monsters are never frozen completely.
  float radius=PuddleRadius(tier),duration=PuddleDuration(tier),slow=Mathf.Clamp(PuddleSlow(tier),0f,.9f);
  // Aims up to 14 m along the camera and snaps the point to the ground.
  Vector3 spot=AimPoint(player,14f);
  PlayCast(player);LNE_MyrmidonVfx.Throw(player.transform,spot);
  LNE_MyrmidonPuddle.Create(player,spot,radius,duration,slow);
  // Payload "P;x;y;z;radius;duration;slow" — Receive reads the vector from indices 1–3 and the
  // values from 4–6.
  Send(player,"P;"+V(spot)+";"+F(radius)+";"+F(duration)+";"+F(slow));
  player.Message(MessageHud.MessageType.TopLeft,T("Charco de baba","Slime Puddle"),0,null);
 }
 /// <summary>
 /// Same gate order as TryPuddle; a spit comes from a short V tap.
 /// </summary>
 static void TrySpit(Player player,int tier)
 {
  if(!CheckUnlock(player,tier,SpitUnlock,"El Escupitajo viscoso","The Viscous Spit"))return;
  if(!CheckReady(player,_spitReadyAt,"Escupitajo viscoso","Viscous Spit"))return;
  float cost=SpitCost(tier);
  if(!CheckViscosity(player,cost))return;
  _viscosity-=cost;_spitReadyAt=Time.time+Cfg(LNE_MyrmidonViscosityConfig.SpitCooldown,8f);
  Vector3 origin=SpitOrigin(player);
  // Range is clamped to 5..80 m; Receive clamps the replayed range the same way.
  float range=Mathf.Clamp(Cfg(LNE_MyrmidonViscosityConfig.SpitRange,30f),5f,80f);
  // Aims without ground snapping, so the spit can travel toward a point in the air.
  Vector3 aim=AimPoint(player,range,ground:false);
  // If the aim point is almost on top of the mouth, the player's forward direction is used so the
  // direction is never zero.
  Vector3 dir=aim-origin;if(dir.sqrMagnitude<.01f)dir=player.transform.forward;dir.Normalize();
  PlayCast(player);
  float damage=Power(player,Cfg(LNE_MyrmidonViscosityConfig.SpitDamage,8f));
  float slow=Cfg(LNE_MyrmidonViscosityConfig.SpitSlow,.4f);
  float seconds=Cfg(LNE_MyrmidonViscosityConfig.SpitSeconds,4f);
  // Splash radius stays 0, which means no area hits, until the splash tier is reached.
  float splash=tier>=SplashUnlock?Cfg(LNE_MyrmidonViscosityConfig.SpitSplashRadius,2.5f):0f;
  // The true flag and the real damage are used only on the caster; remote replays pass false and
  // zero damage, so hits are resolved only by the shooter's client.
  LNE_MyrmidonSpit.Fire(player,origin,dir,range,true,damage,slow,seconds,splash);
  // Payload "S;origin xyz;dir xyz;range;splash" — indices 1–3, 4–6, 7 and 8.
  Send(player,"S;"+V(origin)+";"+V(dir)+";"+F(range)+";"+F(splash));
 }
 static Vector3 SpitOrigin(Player player)
 {
  // Starts 8 cm below the head bone (or at the eye point if no bone is found) and 0.45 m along the
  // camera's forward direction, so the glob appears in front of the face.
  Transform mouth=LNE_RaceVfxKit.FindBone(player.transform,HumanBodyBones.Head,"Head");
  Vector3 aimDir=player.transform.forward;
  try{if(GameCamera.instance!=null)aimDir=GameCamera.instance.transform.forward;}catch{}
  Vector3 basePoint=mouth!=null?mouth.position-player.transform.up*.08f:player.GetEyePoint();
  return basePoint+aimDir*.45f;
 }
 /// <summary>Impacto de un escupitajo propio: daño y embabado al objetivo y a los salpicados.</summary>
 internal static void SpitHit(Player owner,Vector3 point,Character direct,float damage,float slow,float seconds,float splash)
 {
  // Collects the direct target, then, when the splash radius exceeds 0.1, every other live
  // character within it, comparing squared distances to avoid square roots.
  List<Character> targets=new List<Character>();
  if(direct!=null)targets.Add(direct);
  if(splash>.1f)
  {
   foreach(Character character in Character.GetAllCharacters())
   {
    if(character==null||character==direct||character==owner||character.IsDead())continue;
    if((character.transform.position-point).sqrMagnitude<=splash*splash)targets.Add(character);
   }
  }
  foreach(Character target in targets)
  {
   // Filters in order: CanDamage, PvP for players, and hostility for mobs, so tamed or friendly
   // creatures in the splash are never hit.
   if(!CanDamage(owner,target))continue;
   if(target is Player pTarget&&!BothPvp(owner,pTarget))continue;
   if(!(target is Player)&&!IsEnemyOf(target,owner))continue;
   if(damage>0)
   {
    Vector3 fromHit=target.GetCenterPoint()-point;
    HitData hit=new HitData{m_point=target.GetCenterPoint(),m_dir=fromHit.sqrMagnitude>.001f?fromHit.normalized:Vector3.up,m_pushForce=4f,
     m_backstabBonus=1f,m_staggerMultiplier=.5f,m_skill=Skills.SkillType.Unarmed,m_dodgeable=false,m_blockable=true};
    // The direct target takes full blunt damage and splash targets take 60%; for example, 10
    // damage gives 6 to each splashed character.
    hit.m_damage.m_blunt=target==direct?damage:damage*.6f;
    hit.SetAttacker(owner);
    // Route sends the hit to whichever client owns the target.
    Route(target,hit);
   }
   ZDOID id=target.GetZDOID();
   // The slime is applied and broadcast even when damage is 0, so a zero-damage config still
   // slows.
   ApplySlimed(target,id,slow,seconds,owner);
   // Payload "H;userId;id;slow;seconds" identifies the target by its ZDOID so each client can find
   // its own instance.
   Send(owner,"H;"+id.UserID.ToString(CultureInfo.InvariantCulture)+";"+id.ID.ToString(CultureInfo.InvariantCulture)+";"+F(slow)+";"+F(seconds));
  }
 }
 /// <summary>
 /// Another peer's player gets RPC_Damage sent to its owner. The local player, a player whose owner
 /// is 0, and all non-players take Damage on this client.
 /// </summary>
 static void Route(Character target,HitData hit)
 {
  if(target is Player player&&player!=Player.m_localPlayer&&player.m_nview!=null&&player.m_nview.IsValid())
  {
   try{long owner=player.GetOwner();if(owner!=0){player.m_nview.InvokeRPC(owner,"RPC_Damage",hit);return;}}catch{}
  }
  target.Damage(hit);
 }
 /// <summary>Efecto de embabado sobre un personaje cuyo dueño se entera por RPC (host y jugadores por igual).</summary>
 static void ApplySlimed(Character target,ZDOID id,float slow,float seconds,Player owner)
 {
  // Duration is clamped to 0.1..30 s, and the drip visual is shown on every client, whoever the
  // target is.
  if(target==null)return;
  seconds=Mathf.Clamp(seconds,.1f,30f);
  ShowDrip(target,seconds);
  if(target==Player.m_localPlayer)
  {
   Player local=(Player)target;
   // Myrmidons are immune to slime, and a non-PvP local player ignores it.
   if(IsMyrmidon(local)||!BothPvp(owner,local))return;
   SlimeLocal(local,seconds);
  }
  else if(target is Player)return;
  else
  {
   bool owned=false;
   try{owned=target.m_nview!=null&&target.m_nview.IsValid()&&target.m_nview.IsOwner();}catch{}
   // If this client owns the monster, the slow is applied at once; otherwise it is queued by
   // ZDOID, and the owning client applies the remaining time in TickWorld.
   if(owned)ApplyEffect(target,SlowEffect(Mathf.Clamp(slow,0f,.9f)),seconds);
   else if(id!=ZDOID.None)SlimedTargets[id]=new Slimed{Until=Time.time+seconds,Slow=Mathf.Clamp(slow,0f,.9f)};
  }
 }
 /// <summary>
 /// Uses Max so a shorter hit never cuts an existing slip or slow short.
 /// </summary>
 static void SlimeLocal(Player local,float seconds)
 {
  _slipUntil=Mathf.Max(_slipUntil,Time.time+seconds);
  _embabadoUntil=Mathf.Max(_embabadoUntil,Time.time+seconds);
  ApplyEffect(local,EmbabadoEffect(),seconds);
  local.Message(MessageHud.MessageType.TopLeft,T("¡Te escupieron baba! Patinas y atacas más lento.","You got slimed! You slip and attack slower."),0,null);
 }
 // --- Piel viscosa ---
 static void TrySkin(Player player,int tier)
 {
  // Same gate order as TryPuddle; reached by holding V for HoldThreshold.
  if(!CheckUnlock(player,tier,SkinUnlock,"La Piel viscosa","The Viscous Skin"))return;
  if(!CheckReady(player,_skinReadyAt,"Piel viscosa","Viscous Skin"))return;
  float cost=SkinCost(tier);
  if(!CheckViscosity(player,cost))return;
  _viscosity-=cost;_skinReadyAt=Time.time+Cfg(LNE_MyrmidonViscosityConfig.SkinCooldown,25f);
  float seconds=SkinDuration(tier);
  _skinUntil=Time.time+seconds;
  // The effect, the local visual and the "K;1;seconds" broadcast all use the same duration, so
  // every client shows the skin for the same time.
  ApplyEffect(player,SkinEffect(),seconds);SetSkinVisual(player,true,seconds);Send(player,"K;1;"+F(seconds));
  player.Message(MessageHud.MessageType.TopLeft,T("Piel viscosa","Viscous Skin"),0,null);
 }
 /// <summary>
 /// Expiry is checked every frame in UpdateLocal; the damage reduction itself is tied to _skinUntil
 /// in SkinDamagePatch.
 /// </summary>
 static void UpdateSkin(Player player){if(_skinUntil>0&&Time.time>=_skinUntil)EndSkin(player,send:true);}
 /// <summary>
 /// Returns early when the skin is not active, so calling it twice (from death and then from
 /// UpdateLocal) sends at most one "K;0;0".
 /// </summary>
 static void EndSkin(Player player,bool send)
 {
  if(_skinUntil<=0)return;
  _skinUntil=0;RemoveEffect(player,SkinEffect());SetSkinVisual(player,false,0f);
  if(send)Send(player,"K;0;0");
 }
 // =====================================================================
 //  EFECTOS / VISUALES
 // =====================================================================
 static void PlayCast(Player player)
 {try{AnimationClip clip=LNE_RaceOneShotAnimation.FindClip(CastClipNames);if(clip!=null)LNE_RaceOneShotAnimation.Play(player,clip,true,1.3f,.08f,.2f,true);}catch{}}
 /// <summary>
 /// With no usable hit, it returns a point 6 m ahead along the flattened forward direction (world
 /// forward if the player faces straight up or down), or with ground=false the camera ray extended
 /// to full range.
 /// </summary>
 static Vector3 AimPoint(Player player,float range,bool ground=true)
 {
  // Covers terrain, pieces and characters, so the aim stops on walls and creatures as well as on
  // the ground.
  if(_aimMask==0)_aimMask=LayerMask.GetMask("Default","static_solid","terrain","piece","Default_small","character","character_net");
  Vector3 fallback=player.transform.forward;fallback.y=0;
  if(fallback.sqrMagnitude<.001f)fallback=Vector3.forward;fallback.Normalize();
  Vector3 target=player.transform.position+fallback*6f;
  try
  {
   GameCamera camera=GameCamera.instance;
   Vector3 origin=camera!=null?camera.transform.position:player.GetEyePoint();
   Vector3 direction=camera!=null?camera.transform.forward:player.GetLookDir();
   if(!ground)target=origin+direction*range;
   // Casts 12 m past range because the ray starts at the camera, which sits behind the player.
   RaycastHit[] hits=Physics.RaycastAll(origin,direction,range+12f,_aimMask,QueryTriggerInteraction.Ignore);
   // RaycastAll does not return hits ordered by distance, so they are sorted to find the nearest.
   Array.Sort(hits,(x,y)=>x.distance.CompareTo(y.distance));
   foreach(RaycastHit hit in hits)
   {
    // The player's own colliders are skipped; the first other hit is used only if it lies within
    // range of the player's body, otherwise the loop stops and the fallback is used.
    if(hit.collider!=null&&hit.collider.transform.IsChildOf(player.transform))continue;
    if(Vector3.Distance(hit.point,player.transform.position)<=range)return ground?LNE_RaceVfxKit.GroundPoint(hit.point):hit.point;
    break;
   }
  }
  catch{}
  return ground?LNE_RaceVfxKit.GroundPoint(target):target;
 }
 // =====================================================================
 //  MUNDO (todas las instancias)
 // =====================================================================
 static float _nextWorldTick;
 /// <summary>
 /// Runs four times per second on the local client. It updates war visuals for every player,
 /// expires drip visuals, and applies puddle and spit slows to non-player characters this client
 /// owns.
 /// </summary>
 static void TickWorld(Player local)
 {
  if(Time.time<_nextWorldTick)return;
  _nextWorldTick=Time.time+.25f;
  foreach(Player player in Player.GetAllPlayers())
  {
   if(player==null)continue;
   // The war visual is decided per player from their own position, so remote Myrmidons show it
   // without any network message.
   bool war=!player.IsDead()&&LNE_MyrmidonPuddle.Active.Count>0&&IsMyrmidon(player)&&LNE_MyrmidonPuddle.Inside(player.transform.position);
   SetWarVisual(player,war);
  }
  if(DripUntil.Count>0)
  {
   List<Character> gone=new List<Character>();
   // Expired keys are collected first because a dictionary cannot be changed while it is
   // enumerated.
   foreach(KeyValuePair<Character,float> pair in DripUntil)if(pair.Key==null||Time.time>=pair.Value||pair.Key.IsDead())gone.Add(pair.Key);
   foreach(Character character in gone)
   {
    DripUntil.Remove(character);
    if(character!=null&&DripVisuals.TryGetValue(character,out GameObject drip)&&drip!=null)LNE_GlyphVfx.SoftRelease(drip,.8f);
    DripVisuals.Remove(character);
   }
   // Destroyed Unity objects compare equal to null but remain as keys, so they are removed here.
   List<Character> nullKeys=new List<Character>();foreach(Character character in DripVisuals.Keys)if(character==null)nullKeys.Add(character);
   foreach(Character character in nullKeys)DripVisuals.Remove(character);
  }
  bool anyPuddle=LNE_MyrmidonPuddle.Active.Count>0;
  // If there are no puddles and no queued slows, the full character scan is skipped.
  if(!anyPuddle&&SlimedTargets.Count==0)return;
  foreach(Character character in Character.GetAllCharacters())
  {
   if(character==null||character is Player||character.IsDead())continue;
   bool owned=false;try{owned=character.m_nview!=null&&character.m_nview.IsValid()&&character.m_nview.IsOwner();}catch{}
   if(!owned)continue;// por red, cada uno lo hace el dueño del monstruo
   if(SlimedTargets.Count>0)
   {
    ZDOID id=character.GetZDOID();
    if(SlimedTargets.TryGetValue(id,out Slimed slimed))
    {
     // A queued slow is used once and the remaining time is applied; for example, Until 10 s at
     // time 7 s gives a 3 s slow, and under 0.1 s left is dropped.
     SlimedTargets.Remove(id);float left=slimed.Until-Time.time;
     if(left>.1f)ApplyEffect(character,SlowEffect(slimed.Slow),left);
    }
   }
   if(anyPuddle)
   {
    // Takes the strongest slow from every overlapping puddle whose owner counts the monster as an
    // enemy, then re-applies it with a 0.6 s lifetime each tick, so it ends soon after the monster
    // leaves.
    Vector3 at=character.transform.position;float slow=0f;
    for(int i=0;i<LNE_MyrmidonPuddle.Active.Count;i++)
    {
     LNE_MyrmidonPuddle puddle=LNE_MyrmidonPuddle.Active[i];
     if(puddle==null||puddle.Ending||!puddle.Contains(at)||!IsEnemyOf(character,puddle.Owner))continue;
     slow=Mathf.Max(slow,puddle.Slow);
    }
    if(slow>.001f)ApplyEffect(character,PuddleSlowEffect(slow),.6f);
   }
  }
  // Queued entries for characters never seen are pruned only when more than 32 are waiting, and
  // only once they have expired.
  if(SlimedTargets.Count>32)
  {
   List<ZDOID> old=new List<ZDOID>();
   foreach(KeyValuePair<ZDOID,Slimed> pair in SlimedTargets)if(Time.time>pair.Value.Until)old.Add(pair.Key);
   foreach(ZDOID id in old)SlimedTargets.Remove(id);
  }
 }
 /// <summary>
 /// Slows waiting for a monster this client does not own yet, keyed by network id.
 /// </summary>
 static readonly Dictionary<ZDOID,Slimed> SlimedTargets=new Dictionary<ZDOID,Slimed>();
 /// <summary>
 /// Until is a Time.time deadline; Slow is a fraction already clamped to 0..0.9.
 /// </summary>
 struct Slimed{internal float Until,Slow;}
 // =====================================================================
 //  PESCA BAJO EL AGUA
 // =====================================================================
 static readonly Dictionary<int,float> RecentFish=new Dictionary<int,float>();
 /// <summary>
 /// Checks five times per second while swimming, with the catch point 0.3 m below the player's
 /// position. At most one fish is tried per pass, and each fish instance is skipped for 2 s after
 /// an attempt, so a full inventory does not retry every pass.
 /// </summary>
 static void UpdateFishing(Player player)
 {
  if(Time.time<_nextFish||!Cfg(LNE_MyrmidonViscosityConfig.SwimFishing,true))return;
  _nextFish=Time.time+.2f;
  bool swimming=false;try{swimming=player.IsSwimming();}catch{}
  if(!swimming)return;
  // Catch reach is clamped to 0.5..5 m, with a default of 1.6.
  float range=Mathf.Clamp(Cfg(LNE_MyrmidonViscosityConfig.FishRange,1.6f),.5f,5f);
  Vector3 mouth=player.transform.position+Vector3.down*.3f;
  Inventory inventory=player.GetInventory();
  List<IMonoUpdater> fishes=Fish.Instances;
  if(fishes==null||inventory==null)return;
  // Iterates backwards because a successful pickup can take the fish out of Fish.Instances.
  for(int i=fishes.Count-1;i>=0;i--)
  {
   if(!(fishes[i] is Fish fish)||fish==null)continue;
   if((fish.transform.position-mouth).sqrMagnitude>range*range)continue;
   int id=fish.GetInstanceID();
   if(RecentFish.TryGetValue(id,out float seen)&&Time.time<seen)continue;
   RecentFish[id]=Time.time+2f;
   try
   {
    // Skips the fish when the inventory cannot hold its pickup stack, treating a stack size below
    // 1 as 1.
    if(fish.m_pickupItem!=null&&!inventory.CanAddItem(fish.m_pickupItem,Mathf.Max(1,fish.m_pickupItemStackSize)))continue;
    // Each caught fish gives 2 viscosity.
    if(fish.Pickup(player)){LNE_MyrmidonVfx.Catch(fish.transform.position);Gain(2f);}
   }
   catch{}
   // The break stops after the first fish in reach, even if that attempt failed.
   break;
  }
  // The debounce table is pruned of expired entries only once it holds more than 40.
  if(RecentFish.Count>40)
  {
   List<int> old=new List<int>();foreach(var pair in RecentFish)if(Time.time>pair.Value)old.Add(pair.Key);
   foreach(int id in old)RecentFish.Remove(id);
  }
 }
 // =====================================================================
 //  PEZ CRUDO
 // =====================================================================
 static string PrefabName(ItemDrop.ItemData item)
 {
  // Prefers the drop prefab's name and falls back to the shared item name; both go through
  // CleanName.
  if(item==null)return"";
  if(item.m_dropPrefab!=null)return CleanName(item.m_dropPrefab.name);
  return CleanName(item.m_shared!=null?item.m_shared.m_name:"");
 }
 /// <summary>
 /// Items that already give health or stamina (cooked food) are never raw fish; otherwise a listed
 /// prefab name or the Fish item type qualifies.
 /// </summary>
 internal static bool IsRawFish(ItemDrop.ItemData item)
 {
  if(item?.m_shared==null)return false;
  try
  {
   if(item.m_shared.m_food>0||item.m_shared.m_foodStamina>0)return false;
   string prefab=PrefabName(item);
   if(FishFoods.ContainsKey(prefab))return true;
   return item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Fish;
  }
  catch{return false;}
 }
 /// <summary>
 /// Multipliers for health, stamina, regen and burn time; Average is their mean, for example Fish8
 /// gives (1.5+1.2+1.2+1.1)/4 = 1.25.
 /// </summary>
 struct FishFood
 {
  internal float Health,Stamina,Regen,Duration;
  internal FishFood(float health,float stamina,float regen,float duration){Health=health;Stamina=stamina;Regen=regen;Duration=duration;}
  internal float Average=>(Health+Stamina+Regen+Duration)*.25f;
 }
 /// <summary>
 /// Lookup ignores case, so "fish3" matches "Fish3".
 /// </summary>
 static readonly Dictionary<string,FishFood> FishFoods=new Dictionary<string,FishFood>(StringComparer.OrdinalIgnoreCase)
 {
  ["FishRaw"]=new FishFood(1,1,1,1),["Fish1"]=new FishFood(.8f,.8f,1,.8f),["Fish2"]=new FishFood(1,1,1,1),
  ["Fish3"]=new FishFood(1.15f,1.4f,1,1),["Fish4_cave"]=new FishFood(1.3f,1,1.2f,1),
  ["Fish5"]=new FishFood(1.1f,1,1.4f,1),["Fish6"]=new FishFood(1.2f,1.3f,1,1.1f),
  ["Fish7"]=new FishFood(1.4f,1.2f,1.2f,1),["Fish8"]=new FishFood(1.5f,1.2f,1.2f,1.1f),
  ["Fish9"]=new FishFood(1.6f,1.2f,1.5f,1.1f),["Fish10"]=new FishFood(1.8f,1.5f,1.3f,1.2f),
  ["Fish11"]=new FishFood(2f,1.6f,1.4f,1),["Fish12"]=new FishFood(1.6f,1.1f,1.8f,.9f)
 };
 /// <summary>
 /// Unlisted fish, or a null name, get a neutral profile of all 1s.
 /// </summary>
 static FishFood ProfileFor(string prefab)=>FishFoods.TryGetValue(prefab??"",out FishFood food)?food:new FishFood(1,1,1,1);
 /// <summary>
 /// One built food item per fish prefab, so each fish type is cloned only once.
 /// </summary>
 static readonly Dictionary<string,ItemDrop.ItemData> RawFoods=new Dictionary<string,ItemDrop.ItemData>(StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// Builds a consumable item from the cooked fish: shared data is shallow-copied through
 /// MemberwiseClone so the cooked prefab's own data is left alone, name, description and icons come
 /// from the raw fish, health and stamina are scaled by the profile and by RawFishStats (clamped
 /// 0.1..5), and regen and burn time are scaled by the profile only. For example, Fish10 with stats
 /// 1 gets 1.8× cooked health.
 /// </summary>
 static ItemDrop.ItemData RawFood(ItemDrop.ItemData raw)
 {
  if(raw?.m_shared==null||ObjectDB.instance==null)return null;
  string prefab=PrefabName(raw);
  if(string.IsNullOrEmpty(prefab))return null;
  if(RawFoods.TryGetValue(prefab,out ItemDrop.ItemData data)&&data!=null)return data;
  GameObject cookedPrefab=ObjectDB.instance.GetItemPrefab("FishCooked");
  ItemDrop cooked=cookedPrefab!=null?cookedPrefab.GetComponent<ItemDrop>():null;
  if(cooked?.m_itemData?.m_shared==null)return null;
  try
  {
   if(_memberwiseClone==null)_memberwiseClone=typeof(object).GetMethod("MemberwiseClone",BindingFlags.Instance|BindingFlags.NonPublic);
   ItemDrop.ItemData.SharedData shared=(ItemDrop.ItemData.SharedData)_memberwiseClone.Invoke(cooked.m_itemData.m_shared,null);
   FishFood food=ProfileFor(prefab);float stats=Mathf.Clamp(Cfg(LNE_MyrmidonViscosityConfig.RawFishStats,1f),.1f,5f);
   shared.m_name=raw.m_shared.m_name;shared.m_description=raw.m_shared.m_description;shared.m_icons=raw.m_shared.m_icons;
   shared.m_itemType=ItemDrop.ItemData.ItemType.Consumable;
   shared.m_food=cooked.m_itemData.m_shared.m_food*food.Health*stats;
   shared.m_foodStamina=cooked.m_itemData.m_shared.m_foodStamina*food.Stamina*stats;
   shared.m_foodRegen=cooked.m_itemData.m_shared.m_foodRegen*food.Regen;
   shared.m_foodBurnTime=cooked.m_itemData.m_shared.m_foodBurnTime*food.Duration;
   // The drop prefab falls back to the cooked fish if the raw item has none; the stack is fixed at
   // 1.
   ItemDrop.ItemData clone=cooked.m_itemData.Clone();clone.m_shared=shared;clone.m_dropPrefab=raw.m_dropPrefab!=null?raw.m_dropPrefab:cookedPrefab;clone.m_stack=1;
   RawFoods[prefab]=clone;return clone;
  }
  catch(Exception e){Debug.LogWarning("[LNE Myrmidon] Pescado crudo: "+e.Message);return null;}
 }
 /// <summary>
 /// The raw fish is removed only after EatFood accepts the generated item, so a refused meal (for
 /// example, when already full) keeps the fish.
 /// </summary>
 static bool TryEatRawFish(Player player,Inventory inventory,ItemDrop.ItemData raw)
 {
  if(player==null||inventory==null||raw==null)return false;
  try{if(!inventory.ContainsItem(raw))return false;}catch{return false;}
  ItemDrop.ItemData eaten=RawFood(raw);if(eaten==null)return false;
  bool accepted=false;try{accepted=player.EatFood(eaten);}catch{accepted=false;}
  if(!accepted)return false;
  try{inventory.RemoveOneItem(raw);}catch{}
  // Viscosity gain is RawFishViscosity times the fish's average multiplier; for example, Fish11
  // with an average of (2+1.6+1.4+1)/4 = 1.5 gives 15 × 1.5 = 22.5.
  float gain=Mathf.Max(0f,Cfg(LNE_MyrmidonViscosityConfig.RawFishViscosity,15f))*ProfileFor(PrefabName(raw)).Average;
  Gain(gain);LNE_MyrmidonVfx.Gulp(player.transform);return true;
 }
 // =====================================================================
 //  ESTADOS QUE SE PUEDEN VER
 // =====================================================================
 static readonly Dictionary<string,SE_Stats> Effects=new Dictionary<string,SE_Stats>();
 /// <summary>
 /// Creates one shared SE_Stats template per id and caches it. Callers set fields and ttl on this
 /// shared template before each AddStatusEffect.
 /// </summary>
 static SE_Stats Effect(string id,string es,string en,string tipEs,string tipEn,int icon)
 {
  if(Effects.TryGetValue(id,out SE_Stats existing)&&existing!=null)return existing;
  SE_Stats effect=ScriptableObject.CreateInstance<SE_Stats>();effect.name=id;
  effect.m_name=T(es,en);effect.m_tooltip=T(tipEs,tipEn);effect.m_ttl=1f;
  try{effect.m_icon=LNE_MyrmidonVfx.Icon(icon);}catch{}
  Effects[id]=effect;return effect;
 }
 /// <summary>
 /// The config is read again on every call, so changed values apply on the next frame spent in a
 /// puddle; stamina regen is at least 1× and speed at least +0.
 /// </summary>
 static SE_Stats WarEffect()
 {
  SE_Stats effect=Effect("SE_LNE_MyrmidonWarSlime","Baba de guerra","War slime",
   "Estás en tu baba: más daño, aguante y velocidad, y recuperas Viscosidad.",
   "You stand in your slime: more damage, stamina and speed, and you recover Viscosity.",4);
  effect.m_staminaRegenMultiplier=Mathf.Max(1f,Cfg(LNE_MyrmidonViscosityConfig.WarStaminaRegen,1.3f));
  effect.m_speedModifier=Mathf.Max(0f,Cfg(LNE_MyrmidonViscosityConfig.WarSpeed,.1f));
  return effect;
 }
 static SE_Stats EmbabadoEffect()=>Effect("SE_LNE_MyrmidonSlimed","Embabado","Slimed",
  "Baba de myrmidón: patinas y tus ataques salen más lentos.","Myrmidon slime: you slip and your attacks are slower.",5);
 static SE_Stats SkinEffect()=>Effect("SE_LNE_MyrmidonViscousSkin","Piel viscosa","Viscous Skin",
  "Una capa de baba te cubre: recibes menos daño físico y nada te hace tambalear.","A coat of slime covers you: you take less physical damage and nothing staggers you.",3);
 /// <summary>
 /// Writes a negative speed modifier into the shared template, so the value stored is the one from
 /// the most recent call.
 /// </summary>
 static SE_Stats SlowEffect(float slow)
 {
  SE_Stats effect=Effect("SE_LNE_MyrmidonSpitSlow","Embabado","Slimed","Pegado con baba de myrmidón.","Stuck with Myrmidon slime.",5);
  effect.m_speedModifier=-Mathf.Clamp(slow,0f,.9f);return effect;
 }
 /// <summary>
 /// A separate id from the spit slow, so a monster can carry the puddle slow and the spit slow at
 /// once.
 /// </summary>
 static SE_Stats PuddleSlowEffect(float slow)
 {
  SE_Stats effect=Effect("SE_LNE_MyrmidonPuddleSlow","En la baba","In the slime","Atrapado en un charco de baba de myrmidón.","Caught in a Myrmidon slime puddle.",1);
  effect.m_speedModifier=-Mathf.Clamp(slow,0f,.9f);return effect;
 }
 /// <summary>
 /// Sets the template's ttl (at least 0.1 s) just before adding it, with reset time on, so repeated
 /// calls refresh the duration.
 /// </summary>
 static void ApplyEffect(Character c,SE_Stats template,float ttl)
 {
  if(c==null||template==null)return;
  try{SEMan se=c.GetSEMan();if(se==null)return;template.m_ttl=Mathf.Max(.1f,ttl);se.AddStatusEffect(template,true,0,0f,0);}catch{}
 }
 /// <summary>
 /// The effect is removed by the stable hash of the template's name, which is the id given to
 /// Effect.
 /// </summary>
 static void RemoveEffect(Character c,SE_Stats template)
 {
  if(c==null||template==null)return;
  try{c.GetSEMan()?.RemoveStatusEffect(StringExtensionMethods.GetStableHashCode(template.name),true);}catch{}
 }
 // =====================================================================
 //  GOTEO DE BABA SOBRE EL PERSONAJE
 // =====================================================================
 static readonly Dictionary<Character,GameObject> DripVisuals=new Dictionary<Character,GameObject>();
 /// <summary>
 /// End time of each character's drip; TickWorld releases the visual once this passes or the
 /// character dies.
 /// </summary>
 static readonly Dictionary<Character,float> DripUntil=new Dictionary<Character,float>();
 /// <summary>
 /// Pushes the end time out but never earlier, and creates the drip object only when none exists
 /// yet.
 /// </summary>
 static void ShowDrip(Character c,float seconds)
 {
  if(c==null)return;
  DripUntil[c]=Mathf.Max(DripUntil.TryGetValue(c,out float old)?old:0f,Time.time+seconds);
  if(DripVisuals.TryGetValue(c,out GameObject g)&&g!=null)return;
  try{DripVisuals[c]=LNE_MyrmidonVfx.Drip(c.transform);}catch{}
 }
 // =====================================================================
 //  VISUALES
 // =====================================================================
 static readonly Dictionary<Player,GameObject> SkinVisuals=new Dictionary<Player,GameObject>();
 static readonly Dictionary<Player,GameObject> WarVisuals=new Dictionary<Player,GameObject>();
 /// <summary>
 /// Turning it on fades out any previous skin over 0.3 s, then spawns a new one that releases
 /// itself 0.5 s after the duration, so it still disappears if the "off" message never arrives.
 /// Turning it off fades the current one over 0.8 s.
 /// </summary>
 static void SetSkinVisual(Player player,bool on,float seconds)
 {
  if(player==null)return;
  SkinVisuals.TryGetValue(player,out GameObject current);
  if(on)
  {
   if(current!=null)LNE_GlyphVfx.SoftRelease(current,HoldThreshold);
   GameObject g=null;try{g=LNE_MyrmidonVfx.Skin(player.transform);}catch{}
   if(g!=null&&seconds>0)LNE_GlyphVfx.ReleaseAfter(g,seconds+.5f,.8f);
   SkinVisuals[player]=g;
   if(player==Player.m_localPlayer)_skinVisual=g;
  }
  else
  {
   if(current!=null)
   {
    try{LNE_MyrmidonVfx.SkinOff(player.transform);}catch{}
    LNE_GlyphVfx.SoftRelease(current,.8f);
   }
   SkinVisuals.Remove(player);
  }
 }
 /// <summary>
 /// Spawns or releases only when the state changes, so calling it every tick does not respawn the
 /// effect.
 /// </summary>
 static void SetWarVisual(Player player,bool on)
 {
  WarVisuals.TryGetValue(player,out GameObject current);
  if(on&&current==null)
  {
   try{WarVisuals[player]=LNE_MyrmidonVfx.WarSlime(player.transform);}catch{}
  }
  else if(!on&&current!=null)
  {
   LNE_GlyphVfx.SoftRelease(current,.6f);WarVisuals.Remove(player);
  }
 }
 // =====================================================================
 //  RED
 // =====================================================================
 static void EnsureRelay(Player player){if(player!=null&&player.GetComponent<LNE_MyrmidonRelay>()==null)player.gameObject.AddComponent<LNE_MyrmidonRelay>();}
 /// <summary>
 /// Players without a relay component send nothing.
 /// </summary>
 static void Send(Player player,string payload){LNE_MyrmidonRelay relay=player!=null?player.GetComponent<LNE_MyrmidonRelay>():null;relay?.Send(payload);}
 /// <summary>
 /// Ignores messages from this client itself, since the caster already did the work locally. The
 /// first field chooses the action, and missing or bad fields parse as 0 before clamping.
 /// </summary>
 internal static void Receive(Player sender,string payload)
 {
  if(sender==null||sender==Player.m_localPlayer||string.IsNullOrEmpty(payload))return;
  string[] parts=payload.Split(';');
  switch(parts[0])
  {
   case "P":
   {
    Vector3 spot=ParseVector(parts,1);LNE_MyrmidonVfx.Throw(sender.transform,spot);
    // Remote values are clamped (radius 1..20, duration 1..60, slow 0..0.9), so an odd payload
    // cannot create huge or permanent puddles.
    LNE_MyrmidonPuddle.Create(sender,spot,Mathf.Clamp(ParseFloat(parts,4),1f,20f),Mathf.Clamp(ParseFloat(parts,5),1f,60f),Mathf.Clamp(ParseFloat(parts,6),0f,.9f));
    break;
   }
   case "S":
   {
    // A near-zero direction is dropped; the replayed spit is non-local with zero damage and is
    // only visual.
    Vector3 origin=ParseVector(parts,1),dir=ParseVector(parts,4);if(dir.sqrMagnitude<.01f)break;
    LNE_MyrmidonSpit.Fire(sender,origin,dir.normalized,Mathf.Clamp(ParseFloat(parts,7),5f,80f),false,0,0,0,Mathf.Clamp(ParseFloat(parts,8),0f,10f));
    break;
   }
   case "H":
   {
    // Rebuilds the target's ZDOID; a negative id is raised to 0 before the cast to uint.
    ZDOID id=new ZDOID(ParseLong(parts,1),(uint)Mathf.Max(0f,ParseLong(parts,2)));
    Character target=null;
    try{GameObject instance=ZNetScene.instance!=null?ZNetScene.instance.FindInstance(id):null;target=instance!=null?instance.GetComponent<Character>():null;}catch{}
    float slow=Mathf.Clamp(ParseFloat(parts,3),0f,.9f),seconds=Mathf.Clamp(ParseFloat(parts,4),.1f,30f);
    // A target not loaded on this client is queued so the slow is applied if it later appears
    // while the deadline is still in the future.
    if(target!=null)ApplySlimed(target,id,slow,seconds,sender);
    else SlimedTargets[id]=new Slimed{Until=Time.time+seconds,Slow=slow};
    break;
   }
   case "K":
    // "K;1;s" shows the skin for s seconds (clamped to 60); any other first value removes it.
    SetSkinVisual(sender,ParseInt(parts,1)==1,Mathf.Clamp(ParseFloat(parts,2),0f,60f));
    break;
  }
 }
 /// <summary>
 /// Network numbers use invariant culture with up to three decimals, so 1.23456 is sent as "1.235"
 /// and a comma locale cannot break the separators.
 /// </summary>
 static string F(float value)=>value.ToString("0.###",CultureInfo.InvariantCulture);
 static string V(Vector3 v)=>F(v.x)+";"+F(v.y)+";"+F(v.z);
 /// <summary>
 /// One decimal, for display only.
 /// </summary>
 static string N(float value)=>value.ToString("0.#",CultureInfo.InvariantCulture);
 /// <summary>
 /// A missing index or unparsable text gives 0, so short payloads never throw.
 /// </summary>
 static int ParseInt(string[] parts,int index)=>index<parts.Length&&int.TryParse(parts[index],NumberStyles.Integer,CultureInfo.InvariantCulture,out int value)?value:0;
 static long ParseLong(string[] parts,int index)=>index<parts.Length&&long.TryParse(parts[index],NumberStyles.Integer,CultureInfo.InvariantCulture,out long value)?value:0L;
 static float ParseFloat(string[] parts,int index)
 {
  // NaN and infinity also become 0, so they never reach positions or timers.
  return index<parts.Length&&float.TryParse(parts[index],NumberStyles.Float,CultureInfo.InvariantCulture,out float value)&&!float.IsNaN(value)&&!float.IsInfinity(value)?value:0f;
 }
 static Vector3 ParseVector(string[] parts,int index)=>new Vector3(ParseFloat(parts,index),ParseFloat(parts,index+1),ParseFloat(parts,index+2));
 /// <summary>
 /// Custom data stores strings, so the value is kept as invariant text and parsed back; any failure
 /// reads as 0.
 /// </summary>
 static double GetData(Player player,string key){try{if(player?.m_customData!=null&&player.m_customData.TryGetValue(key,out string s)&&double.TryParse(s,NumberStyles.Float,CultureInfo.InvariantCulture,out double v))return v;}catch{}return 0;}
 static void SetData(Player player,string key,double value){try{if(player?.m_customData!=null)player.m_customData[key]=value.ToString("0.###",CultureInfo.InvariantCulture);}catch{}}
 // =====================================================================
 //  BARRA DE VISCOSIDAD (HUD)
 // =====================================================================
 static Sprite FillSprite()
 {
  // Draws a 128×16 texture once: a vertical teal gradient brightest in the middle rows, a light
  // band near 72% of the height, and seven bubble rings. The texture and sprite persist across
  // scene loads.
  if(_fillSprite!=null)return _fillSprite;
  Texture2D texture=new Texture2D(128,16,TextureFormat.RGBA32,false){name="LNE_MyrmidonViscosityFill"};
  texture.wrapMode=TextureWrapMode.Clamp;texture.filterMode=FilterMode.Bilinear;
  Color[]pixels=new Color[128*16];
  for(int y=0;y<16;y++)
  {
   for(int x=0;x<128;x++)
   {
    // t is the row's centre as a fraction of the height; wave is 1 at the middle and 0 at the
    // edges.
    float t=(y+.5f)/16f;
    float wave=1f-Mathf.Abs(t*2f-1f);
    Color c=Color.Lerp(new Color(.03f,.26f,.24f),new Color(.30f,.9f,.74f),Mathf.Clamp01(wave*1.1f));
    // Gloopy bubbles and a bright viscous highlight band.
    float band=Mathf.Clamp01(1f-Mathf.Abs(t-.72f)/.1f)*.45f;
    float bubble=0f;
    for(int b=0;b<7;b++)
    {
     // Bubble b sits at x = 9 + 17.5b, plus 5 on odd b, alternates between rows 5 and 10, and has
     // a radius of 1.6 to 2.8; for example, b=1 is at (31.5, 10) with radius 2.2.
     float bx=9f+b*17.5f+(b%2)*5f;float by=b%3==0?5f:10f;float br=1.6f+(b%3)*.6f;
     // Brightness peaks on the ring where the distance equals the radius and fades to 0 over 0.8
     // px on either side.
     float d=Mathf.Sqrt((x-bx)*(x-bx)+(y-by)*(y-by));bubble=Mathf.Max(bubble,Mathf.Clamp01(1f-Mathf.Abs(d-br)/.8f));
    }
    pixels[y*128+x]=Color.Lerp(c,new Color(.85f,1f,.95f),Mathf.Max(band,bubble*.6f));
   }
  }
  texture.SetPixels(pixels);texture.Apply(false,true);
  UnityEngine.Object.DontDestroyOnLoad(texture);
  _fillSprite=Sprite.Create(texture,new Rect(0,0,128,16),new Vector2(.5f,.5f),ViscosityMax);
  UnityEngine.Object.DontDestroyOnLoad(_fillSprite);
  return _fillSprite;
 }

 static void EnsureHud()
 {
  // Built only once and only after the game HUD exists, anchored at bottom centre 150 px up, and
  // left hidden; UpdateHud decides whether to show it.
  if(_hud!=null||Hud.instance==null)return;
  _hud=new GameObject("LNE_MyrmidonViscosityHUD");_hud.transform.SetParent(Hud.instance.transform,false);
  RectTransform root=_hud.AddComponent<RectTransform>();
  root.anchorMin=new Vector2(.5f,0f);root.anchorMax=new Vector2(.5f,0f);root.pivot=new Vector2(.5f,0f);
  root.sizeDelta=new Vector2(520f,78f);root.anchoredPosition=new Vector2(0f,150f);
  GameObject panel=HudRect(_hud.transform,"Panel",Vector2.zero,new Vector2(520f,78f));
  Image background=panel.AddComponent<Image>();background.raycastTarget=false;
  background.color=new Color(.02f,.07f,.08f,.9f);
  Outline outline=panel.AddComponent<Outline>();
  outline.effectColor=new Color(.30f,.85f,.72f,.55f);outline.effectDistance=new Vector2(1,-1);
  _tierText=HudText(panel.transform,"Tier",new Vector2(-110,57),new Vector2(260,14),11,new Color(.60f,1f,.88f,1f));
  _viscText=HudText(panel.transform,"Viscosity",new Vector2(-110,39),new Vector2(260,16),13,new Color(.88f,1f,.96f,1f));
  GameObject track=HudRect(panel.transform,"ViscosityTrack",new Vector2(-110,14),new Vector2(262,22));
  Image trackImage=track.AddComponent<Image>();trackImage.raycastTarget=false;trackImage.color=new Color(.01f,.06f,.07f,.95f);
  Outline trackOutline=track.AddComponent<Outline>();trackOutline.effectColor=new Color(.35f,.9f,.76f,.85f);trackOutline.effectDistance=new Vector2(1,-1);
  // The RectMask2D clip, inset 2 px from the track, hides the part of the fill beyond the current
  // ratio.
  GameObject clip=HudStretch(track.transform,"ViscosityFillClip",new Vector2(2,2),new Vector2(-2,-2));clip.AddComponent<RectMask2D>();
  GameObject fill=HudStretch(clip.transform,"ViscosityFill",Vector2.zero,Vector2.zero);
  // The fill is anchored to the left edge; UpdateHud sets anchorMax.x to the fill ratio, so 40/100
  // covers 40% of the track.
  _fillRect=fill.GetComponent<RectTransform>();_fillRect.anchorMin=new Vector2(0f,0f);_fillRect.anchorMax=new Vector2(0f,1f);_fillRect.pivot=new Vector2(0f,.5f);
  _fillRect.offsetMin=Vector2.zero;_fillRect.offsetMax=Vector2.zero;
  _fill=fill.AddComponent<Image>();_fill.raycastTarget=false;_fill.sprite=FillSprite();_fill.color=Color.white;
  _statusText=HudText(panel.transform,"Status",new Vector2(-110,0),new Vector2(260,12),10,new Color(.78f,1f,.93f,1f));
  HudSlot(panel.transform,"Puddle",new Vector2(80,13),LNE_MyrmidonVfx.Icon(1),PuddleKey.ToString(),out _iconPuddle,out _statePuddle);
  HudSlot(panel.transform,"Spit",new Vector2(140,13),LNE_MyrmidonVfx.Icon(2),SlimeKey.ToString(),out _iconSpit,out _stateSpit);
  HudSlot(panel.transform,"Skin",new Vector2(200,13),LNE_MyrmidonVfx.Icon(3),SlimeKey.ToString()+"+",out _iconSkin,out _stateSkin);
  LNE_CompactRaceHud.Configure(_hud,"Myrmidon");
  _hud.SetActive(false);
 }
 /// <summary>
 /// Refreshes at most ten times per second and hides the panel for dead players, non-Myrmidons, or
 /// when ShowHud is off.
 /// </summary>
 static void UpdateHud(Player player,bool alive)
 {
  if(_hud==null||player==null||Time.time<_nextHud)return;
  _nextHud=Time.time+.1f;
  bool active=alive&&Cfg(LNE_MyrmidonViscosityConfig.ShowHud,true);
  if(_hud.activeSelf!=active)_hud.SetActive(active);
  if(!active)return;
  int tier=GetBossTier(player);float ratio=Mathf.Clamp01(_viscosity/ViscosityMax);
  if(_fillRect!=null)_fillRect.anchorMax=new Vector2(ratio,1f);
  if(_fill!=null)
  {
   // The fill brightens from grey-teal toward white as it fills, and pulses softly once the pool
   // is full.
   Color c=Color.Lerp(new Color(.55f,.72f,.68f,.95f),Color.white,ratio);
   if(ratio>=.999f)c=Color.Lerp(c,new Color(.8f,1f,.95f,1f),Mathf.PingPong(Time.time*2f,1f)*.3f);
   _fill.color=c;
  }
  SetText(_viscText,T("VISCOSIDAD  ","VISCOSITY  ")+Mathf.FloorToInt(_viscosity).ToString()+" / "+((int)ViscosityMax).ToString());
  SetText(_tierText,T("VISCOSIDAD ABISAL · NIVEL ","ABYSSAL VISCOSITY · TIER ")+(tier+1).ToString()+"\n"+
   T("Escupitajo: ","Spit: ")+N(Power(player,Cfg(LNE_MyrmidonViscosityConfig.SpitDamage,8f)))+
   T(" · Baba de guerra: +"," · War slime: +")+Pct(WarDamage(tier)));
  if(_skinUntil>Time.time)SetText(_statusText,T("PIEL VISCOSA · ","VISCOUS SKIN · ")+Mathf.CeilToInt(_skinUntil-Time.time).ToString()+" s");
  else SetText(_statusText,"+"+_regenNow.ToString("0.#",CultureInfo.InvariantCulture)+"/s · "+_regenLabel);
  bool havePuddle=tier>=PuddleUnlock;
  SetText(_statePuddle,PuddleKey.ToString()+"\n"+(havePuddle?Cooldown(_puddleReadyAt):T("BLOQ","LOCK")));
  // Icon alpha is 0.28 when locked, 1 when off cooldown and affordable, and 0.55 otherwise.
  SetAlpha(_iconPuddle,!havePuddle?.28f:(Time.time>=_puddleReadyAt&&_viscosity>=PuddleCost(tier))?1f:.55f);
  bool haveSpit=tier>=SpitUnlock;
  SetText(_stateSpit,SlimeKey.ToString()+"\n"+(haveSpit?Cooldown(_spitReadyAt):T("BLOQ","LOCK")));
  SetAlpha(_iconSpit,!haveSpit?.28f:(Time.time>=_spitReadyAt&&_viscosity>=SpitCost(tier))?1f:.55f);
  bool haveSkin=tier>=SkinUnlock;
  SetText(_stateSkin,SlimeKey.ToString()+T(" MANT"," HOLD")+"\n"+(!haveSkin?T("BLOQ","LOCK"):_skinUntil>Time.time?T("ACTIVA","ACTIVE"):Cooldown(_skinReadyAt)));
  // While the skin is active its icon pulses between 0.7 and 1.
  SetAlpha(_iconSkin,!haveSkin?.28f:_skinUntil>Time.time?.7f+.3f*Mathf.PingPong(Time.time*3f,1f):(Time.time>=_skinReadyAt&&_viscosity>=SkinCost(tier))?1f:.55f);
 }
 /// <summary>
 /// Rounds up, so 3.2 s shows "4s"; anything at or below 0.05 s shows READY.
 /// </summary>
 static string Cooldown(float readyAt){float left=readyAt-Time.time;return left>.05f?Mathf.CeilToInt(left).ToString()+"s":T("LISTO","READY");}
 static void WarnHud(Exception ex){if(_hudWarned)return;_hudWarned=true;Debug.LogWarning("[LNE Myrmidon] HUD: "+ex.Message);}
 /// <summary>
 /// Every widget uses a bottom-centre anchor, so positions are offsets from the bottom centre of
 /// the parent.
 /// </summary>
 static GameObject HudRect(Transform parent,string name,Vector2 position,Vector2 size)
 {
  GameObject result=new GameObject(name);result.transform.SetParent(parent,false);
  RectTransform rect=result.AddComponent<RectTransform>();
  rect.anchorMin=new Vector2(.5f,0f);rect.anchorMax=new Vector2(.5f,0f);rect.pivot=new Vector2(.5f,0f);
  rect.anchoredPosition=position;rect.sizeDelta=size;return result;
 }
 /// <summary>
 /// Stretches to fill the parent, inset by the given offsets.
 /// </summary>
 static GameObject HudStretch(Transform parent,string name,Vector2 offsetMin,Vector2 offsetMax)
 {
  GameObject result=new GameObject(name);result.transform.SetParent(parent,false);
  RectTransform rect=result.AddComponent<RectTransform>();
  rect.anchorMin=Vector2.zero;rect.anchorMax=Vector2.one;rect.pivot=new Vector2(.5f,.5f);
  rect.offsetMin=offsetMin;rect.offsetMax=offsetMax;return result;
 }
 /// <summary>
 /// Bold built-in Arial with a black outline, so the text stays readable over the game.
 /// </summary>
 static Text HudText(Transform parent,string name,Vector2 position,Vector2 size,int fontSize,Color color)
 {
  GameObject result=HudRect(parent,name,position,size);Text text=result.AddComponent<Text>();text.raycastTarget=false;
  text.font=Resources.GetBuiltinResource<Font>("Arial.ttf");text.fontSize=fontSize;text.fontStyle=FontStyle.Bold;
  text.alignment=TextAnchor.MiddleCenter;text.color=color;
  Outline outline=result.AddComponent<Outline>();outline.effectColor=new Color(0,0,0,.92f);outline.effectDistance=new Vector2(1,-1);
  return text;
 }
 /// <summary>
 /// One ability slot: a faint background, the icon raised 12 px, and a two-line key/state label
 /// below it.
 /// </summary>
 static void HudSlot(Transform parent,string name,Vector2 position,Sprite sprite,string key,out Image icon,out Text state)
 {
  GameObject slot=HudRect(parent,name,position,new Vector2(56,52));
  Image bg=slot.AddComponent<Image>();bg.raycastTarget=false;bg.color=new Color(.02f,.06f,.07f,.16f);
  GameObject icons=HudRect(slot.transform,"Icon",new Vector2(0,12),new Vector2(40,38));
  icon=icons.AddComponent<Image>();icon.raycastTarget=false;icon.preserveAspect=true;icon.sprite=sprite;
  state=HudText(slot.transform,"State",Vector2.zero,new Vector2(56,18),9,new Color(.90f,1f,.96f,.98f));
  state.text=key+"\n"+T("LISTO","READY");
 }
 /// <summary>
 /// Assigns the text only when it has changed.
 /// </summary>
 static void SetText(Text text,string value){if(text!=null&&text.text!=value)text.text=value;}
 static void SetAlpha(Image image,float alpha){if(image==null)return;Color c=image.color;c.a=Mathf.Clamp01(alpha);image.color=c;}
 /// <summary>
 /// Ability keys are ignored while the race panel, chat, console, menu, a text prompt, the
 /// inventory or the map is open. Each check is wrapped separately, so one failing check does not
 /// block input.
 /// </summary>
 static bool GameplayInputBlocked()
 {
  try{if(ObleTo.UI.LNE_RacePanelGameplayInputBlock.BlocksGameplay)return true;}catch{}
  try{if(Chat.instance!=null&&Chat.instance.HasFocus())return true;}catch{}
  try{if(Console.IsVisible()||Menu.IsVisible()||TextInput.IsVisible())return true;}catch{}
  try{if(InventoryGui.instance!=null&&InventoryGui.IsVisible())return true;}catch{}
  try{if(Minimap.IsOpen())return true;}catch{}
  return false;
 }
 /// <summary>
 /// Returns the Spanish or the English text as chosen by LNE_Localization.
 /// </summary>
 static string T(string spanish,string english)=>LNE_Localization.Select(spanish,english);
 // =====================================================================
 //  DOCUMENTACIÓN
 // =====================================================================
 static string Rich(string value,string color)=>"<color="+color+">"+value+"</color>";
 static string Value(string value)=>Rich(value,"#7FF5D2");
 static string Section(string value)=>"<b>"+Rich(value,"#5FD8C0")+"</b>";
 /// <summary>
 /// Converts a fraction to a whole percent, so 0.15 becomes "15%".
 /// </summary>
 static string Pct(float value)=>Mathf.RoundToInt(value*100f).ToString()+"%";
 /// <summary>
 /// Builds the rich-text guide from live values: the current tier, the defeated bosses counted one
 /// by one (which may differ from tier+1), the pool, regen rates, each ability's numbers and costs,
 /// and a per-boss progress list.
 /// </summary>
 internal static string Guide(Player player)
 {
  int tier=GetBossTier(player);int defeated=0;for(int i=0;i<BossTokens.Length;i++)if(HasBoss(player,i))defeated++;
  StringBuilder text=new StringBuilder(4600);
  text.AppendLine("<b>"+Rich(T("VISCOSIDAD ABISAL","ABYSSAL VISCOSITY"),"#7FF5D2")+"</b>");
  text.AppendLine(Rich(T("Nacido en templos hundidos, el myrmidón lleva el abismo en la piel: una baba espesa que lo protege, frena a sus presas y lo vuelve imparable cuando pelea en su propio charco.",
   "Born in sunken temples, the Myrmidon carries the abyss on its skin: a thick slime that shields it, stops its prey and makes it unstoppable when it fights in its own puddle."),"#D2F2EA"));
  text.AppendLine(T("Nivel","Tier")+": "+Value((tier+1).ToString()+" / 9")+" | "+T("Jefes personales","Personal bosses")+": "+Value(defeated.ToString()+" / 8")+" | "+T("Poder","Power")+": "+Value("x"+LNE_RaceProgression.AbilityPower(tier).ToString("0.##",CultureInfo.InvariantCulture)));
  text.AppendLine();
  text.AppendLine(Section(T("VISCOSIDAD","VISCOSITY"))+" "+Value(Mathf.FloorToInt(_viscosity).ToString()+" / "+((int)ViscosityMax).ToString()));
  text.AppendLine("• "+T("Seco: ","Dry: ")+Value("+"+N(Cfg(LNE_MyrmidonViscosityConfig.RegenDry,.3f))+"/s")+
   T(" | Mojado o con lluvia: "," | Wet or in the rain: ")+Value("+"+N(Cfg(LNE_MyrmidonViscosityConfig.RegenWet,1.2f))+"/s")+
   T(" | Pantano: "," | Swamp: ")+Value("+"+N(Cfg(LNE_MyrmidonViscosityConfig.RegenSwamp,1.5f)*(tier>=SwampBoostUnlock?2f:1f))+"/s")+
   T(" | En el agua: "," | In water: ")+Value("+"+N(Cfg(LNE_MyrmidonViscosityConfig.RegenWater,3f))+"/s")+T(". Cuenta la mejor fuente.",". The best source counts."));
  text.AppendLine();
  text.AppendLine(Section(T("HIJO DEL ABISMO (pasivas)","CHILD OF THE ABYSS (passives)")));
  text.AppendLine("• "+T("Come pescado crudo: cada pez alimenta distinto (vida, aguante, regeneración y duración; los del norte y de las cenizas, mucho más) y da ","Eats raw fish: each fish feeds differently (health, stamina, regen and duration; northern and ash fish far more) and gives ")+Value("+"+N(Cfg(LNE_MyrmidonViscosityConfig.RawFishViscosity,15f)))+T(" de Viscosidad."," Viscosity."));
  text.AppendLine("• "+T("Nadando, atrapas los peces que pasan a ","While swimming, you catch fish passing within ")+Value(N(Cfg(LNE_MyrmidonViscosityConfig.FishRange,1.6f))+" m")+T(" si hay espacio en el inventario."," if there is room in the inventory."));
  text.AppendLine("• "+T("Nadas más rápido, sin gastar aguante, y pegas más fuerte mojado.","You swim faster without using stamina, and hit harder when wet."));
  text.AppendLine();
  AppendUpgrade(text,tier,PuddleUnlock,T("CHARCO DE BABA","SLIME PUDDLE")+" "+Rich("["+PuddleKey.ToString()+"]","#9FFFE0"),
   T("Lanzas baba donde miras (hasta 14 m): ","You throw slime where you look (up to 14 m): ")+Value(N(PuddleRadius(tier))+" m")+T(" durante "," for ")+Value(N(PuddleDuration(tier))+" s")+
   T(". Los monstruos dentro van ",". Monsters inside are ")+Value(Pct(PuddleSlow(tier)))+T(" más lentos. En JcJ los otros jugadores patinan y quedan Embabados (atacan "," slower. In PvP other players slip and get Slimed (they attack ")+Value(Pct(Cfg(LNE_MyrmidonViscosityConfig.EmbabadoAttackSlow,.2f)))+T(" más lento). Tú dentro: Baba de guerra ("," slower). You inside: War slime (")+Value("+"+Pct(WarDamage(tier)))+T(" daño, aguante x"," damage, stamina x")+Value(Cfg(LNE_MyrmidonViscosityConfig.WarStaminaRegen,1.3f).ToString("0.##",CultureInfo.InvariantCulture))+", "+Value("+"+Pct(Cfg(LNE_MyrmidonViscosityConfig.WarSpeed,.1f)))+T(" velocidad) y recuperas Viscosidad. Costo: "," speed) and you recover Viscosity. Cost: ")+Value(N(PuddleCost(tier)))+" | "+T("Recarga","Cooldown")+": "+Value(N(Cfg(LNE_MyrmidonViscosityConfig.PuddleCooldown,20f))+" s")+".");
  string spitText=T("Escupes una bola de baba (hasta ","You spit a slime glob (up to ")+Value(N(Cfg(LNE_MyrmidonViscosityConfig.SpitRange,30f))+" m")+T("): ","): ")+Value(N(Power(player,Cfg(LNE_MyrmidonViscosityConfig.SpitDamage,8f))))+
   T(" de daño y Embabado "," damage and Slimed for ")+Value(N(Cfg(LNE_MyrmidonViscosityConfig.SpitSeconds,4f))+" s")+
   T(" (los monstruos van "," (monsters are ")+Value(Pct(Cfg(LNE_MyrmidonViscosityConfig.SpitSlow,.4f)))+T(" más lentos; en JcJ el jugador patina). Costo: "," slower; in PvP the player slips). Cost: ")+Value(N(SpitCost(tier)))+" | "+T("Recarga","Cooldown")+": "+Value(N(Cfg(LNE_MyrmidonViscosityConfig.SpitCooldown,8f))+" s")+".";
  if(tier>=SplashUnlock)spitText+=" "+T("Salpica a todos a ","Splashes everyone within ")+Value(N(Cfg(LNE_MyrmidonViscosityConfig.SpitSplashRadius,2.5f))+" m")+".";
  AppendUpgrade(text,tier,SpitUnlock,T("ESCUPITAJO VISCOSO","VISCOUS SPIT")+" "+Rich("["+SlimeKey.ToString()+"]","#9FFFE0"),spitText);
  AppendUpgrade(text,tier,SkinUnlock,T("PIEL VISCOSA","VISCOUS SKIN")+" "+Rich("["+SlimeKey.ToString()+T(" mantener"," hold")+"]","#9FFFE0"),
   T("Te cubres de baba ","You coat yourself in slime for ")+Value(N(SkinDuration(tier))+" s")+T(": recibes ",": you take ")+Value(Pct(Cfg(LNE_MyrmidonViscosityConfig.SkinReduction,.2f)))+T(" menos de daño físico y nada te hace tambalear. Costo: "," less physical damage and nothing staggers you. Cost: ")+Value(N(SkinCost(tier)))+" | "+T("Recarga","Cooldown")+": "+Value(N(Cfg(LNE_MyrmidonViscosityConfig.SkinCooldown,25f))+" s")+".");
  text.AppendLine();
  text.AppendLine(Section(T("PROGRESIÓN DE LA VISCOSIDAD","VISCOSITY PROGRESSION")));
  // names and gains line up with BossTokens by index, so HasBoss(player, i) marks the right row.
  string[] names={"Eikthyr",T("El Sabio","The Elder"),T("Tuétano","Bonemass"),"Moder","Yagluth",T("La Reina","The Queen"),"Fader","Deep North"};
  string[] gains={T("Charco de baba [H].","Slime Puddle [H]."),T("Escupitajo viscoso [V] y Piel viscosa [V mantener].","Viscous Spit [V] and Viscous Skin [V hold]."),
   T("El pantano da el doble de Viscosidad y el charco frena más.","The swamp gives double Viscosity and the puddle slows more."),
   T("Charco más grande y que dura más.","Bigger, longer puddle."),T("Baba de guerra más fuerte.","Stronger War slime."),
   T("El escupitajo salpica en área y la Piel viscosa dura más.","The spit splashes and the Viscous Skin lasts longer."),T("El charco más grande.","The biggest puddle."),T("Todo cuesta menos Viscosidad.","Everything costs less Viscosity.")};
  for(int i=0;i<names.Length;i++)
  {
   bool done=HasBoss(player,i);
   text.AppendLine("• "+Rich(names[i]+" — "+(done?T("Completado","Completed"):T("Pendiente","Pending")),done?"#7FF5D2":"#8FA8A2")+": "+gains[i]);
  }
  return text.ToString();
 }
 /// <summary>
 /// Adds a LOCKED tag while the tier is below the unlock; the "awakens with" part is left out when
 /// the unlock is 0 or less.
 /// </summary>
 static void AppendUpgrade(StringBuilder text,int tier,int unlock,string title,string body)
 {
  bool unlocked=tier>=unlock;
  string gate=unlock<=0?"":T(" (despierta con "," (awakens with ")+BossName(unlock)+")";
  text.AppendLine(Section(title)+(unlocked?"":" "+Rich(T("BLOQUEADO","LOCKED")+gate,"#7F948F")));
  text.AppendLine("• "+body);
 }
 /// <summary>
 /// Tiers 1–7 name a boss; any other value, including 0 or 8, gives "Deep North".
 /// </summary>
 static string BossName(int tier)
 {
  switch(tier)
  {
   case 1:return"Eikthyr";case 2:return T("El Sabio","The Elder");case 3:return T("Tuétano","Bonemass");case 4:return"Moder";
   case 5:return"Yagluth";case 6:return T("La Reina","The Queen");case 7:return"Fader";default:return"Deep North";
  }
 }
  /// <summary>
  /// The pool starts at 40 until a saved value is loaded; _vDown of -1 means V is not being held.
  /// </summary>
  static float _viscosity=40f,_vDown=-1f;static string _regenLabel="";
 /// <summary>
 /// Every player gets the relay component when created, so messages can be both sent and received
 /// for remote players.
 /// </summary>
 [HarmonyLib.HarmonyPatch(typeof(Player),"Awake")]
 static class PlayerAwakePatch{static void Postfix(Player __instance)=>LNE_MyrmidonViscositySystem.EnsureRelay(__instance);}
 [HarmonyLib.HarmonyPatch(typeof(Player),"Update")]
 static class PlayerUpdatePatch
 {
  /// <summary>
  /// Adds the relay if it is still missing, then runs the local update and the world tick under
  /// separate try blocks, so a failure in one does not skip the other.
  /// </summary>
  static void Postfix(Player __instance)
  {
   if(__instance==null)return;LNE_MyrmidonViscositySystem.EnsureRelay(__instance);
   if(__instance!=Player.m_localPlayer)return;
   try{LNE_MyrmidonViscositySystem.UpdateLocal(__instance);}catch(Exception e){UnityEngine.Debug.LogWarning("[LNE Myrmidon] "+e.Message);}
   try{LNE_MyrmidonViscositySystem.TickWorld(__instance);}catch(Exception e){UnityEngine.Debug.LogWarning("[LNE Myrmidon] Mundo: "+e.Message);}
  }
 }
 [HarmonyLib.HarmonyPatch(typeof(Player),"OnDestroy")]
 static class PlayerOnDestroyPatch
 {
  /// <summary>
  /// Destroys this player's visuals at once instead of fading them. For the local player it saves
  /// the pool and clears the loaded marker and timers, so the next character loads its own pool.
  /// </summary>
  static void Prefix(Player __instance)
  {
   if(__instance==null)return;
   if(LNE_MyrmidonViscositySystem.SkinVisuals.TryGetValue(__instance,out UnityEngine.GameObject skin)&&skin!=null)UnityEngine.Object.Destroy(skin);
   LNE_MyrmidonViscositySystem.SkinVisuals.Remove(__instance);
   if(LNE_MyrmidonViscositySystem.WarVisuals.TryGetValue(__instance,out UnityEngine.GameObject war)&&war!=null)UnityEngine.Object.Destroy(war);
   LNE_MyrmidonViscositySystem.WarVisuals.Remove(__instance);
   if(__instance==Player.m_localPlayer)
   {
    LNE_MyrmidonViscositySystem.SaveViscosity(__instance);
    LNE_MyrmidonViscositySystem._loadedFor=null;LNE_MyrmidonViscositySystem._vDown=-1;
    LNE_MyrmidonViscositySystem._warUntil=LNE_MyrmidonViscositySystem._embabadoUntil=LNE_MyrmidonViscositySystem._slipUntil=LNE_MyrmidonViscositySystem._skinUntil=0;
    LNE_MyrmidonViscositySystem._skinVisual=null;
   }
  }
 }
 [HarmonyLib.HarmonyPatch(typeof(Player),"OnDeath")]
 static class PlayerDeathPatch
 {
  /// <summary>
  /// Ends the skin without broadcasting and clears the war, slime and slip timers, so nothing
  /// carries over to respawn.
  /// </summary>
  static void Prefix(Player __instance)
  {
   if(__instance==null||__instance!=Player.m_localPlayer)return;
   LNE_MyrmidonViscositySystem.EndSkin(__instance,send:false);
   LNE_MyrmidonViscositySystem._warUntil=LNE_MyrmidonViscositySystem._embabadoUntil=LNE_MyrmidonViscositySystem._slipUntil=0;
  }
 }
 [HarmonyLib.HarmonyPatch(typeof(Character),"Damage")]
 static class WarDamagePatch
 {
  /// <summary>
  /// Raises hits from the local player while war slime is active; for example, at tier 5 the bonus
  /// is 0.25, so the hit is multiplied by 1.25. Hits on the attacker themself and zero-damage hits
  /// are skipped.
  /// </summary>
  static void Prefix(Character __instance,HitData hit)
  {
   if(hit==null||LNE_MyrmidonViscositySystem._warUntil<=UnityEngine.Time.time)return;
   if(!(hit.GetAttacker() is Player attacker)||attacker==null||attacker!=Player.m_localPlayer||__instance==attacker)return;
   float bonus=LNE_MyrmidonViscositySystem.WarDamage(LNE_MyrmidonViscositySystem.GetBossTier(attacker));
   if(bonus>0&&hit.GetTotalDamage()>0)hit.ApplyModifier(1f+bonus);
  }
 }
 [HarmonyLib.HarmonyPatch(typeof(Character),"RPC_Damage")]
 static class SkinDamagePatch
 {
  /// <summary>
  /// Applies only to the local player while the skin is active. Physical types and generic damage
  /// are scaled by 1 minus SkinReduction (default 0.2, giving ×0.8), elemental damage is left
  /// unchanged, stagger is removed, and push force is cut to 30%.
  /// </summary>
  static void Prefix(Character __instance,HitData hit)
  {
   if(hit==null||LNE_MyrmidonViscositySystem._skinUntil<=UnityEngine.Time.time||__instance==null||__instance!=Player.m_localPlayer)return;
   float factor=1f-UnityEngine.Mathf.Clamp(LNE_MyrmidonViscositySystem.Cfg(LNE_MyrmidonViscosityConfig.SkinReduction,.2f),0f,.9f);
   hit.m_damage.m_blunt*=factor;hit.m_damage.m_slash*=factor;hit.m_damage.m_pierce*=factor;hit.m_damage.m_chop*=factor;hit.m_damage.m_pickaxe*=factor;hit.m_damage.m_damage*=factor;
   hit.m_staggerMultiplier=0f;hit.m_pushForce*=LNE_MyrmidonViscositySystem.HoldThreshold;
  }
 }
 /// <summary>Embabado de verdad para la física: el jugador patina siempre.</summary>
 [HarmonyLib.HarmonyPatch(typeof(Character),"UpdateWalking")]
 static class SlipPatch
 {
  /// <summary>
  /// Inserts ldarg.0 and a call to ForceSlip just before the first store to m_slipping. The stack
  /// this,value becomes this,value,this; ForceSlip(value, this) leaves this,result for the store.
  /// The original labels move to the new first instruction so jumps still land before it. If the
  /// field or method is not found, the method is left unchanged.
  /// </summary>
  static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
  {
   System.Reflection.FieldInfo slipping=HarmonyLib.AccessTools.Field(typeof(Character),"m_slipping");
   System.Reflection.MethodInfo force=HarmonyLib.AccessTools.Method(typeof(LNE_MyrmidonViscositySystem),"ForceSlip");
   bool done=false;
   foreach(HarmonyLib.CodeInstruction ins in instructions)
   {
    if(!done&&slipping!=null&&force!=null&&ins.opcode==System.Reflection.Emit.OpCodes.Stfld&&object.Equals(ins.operand,slipping))
    {
     HarmonyLib.CodeInstruction self=new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
     self.labels.AddRange(ins.labels);ins.labels.Clear();
     yield return self;
     yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call,force);
     done=true;
    }
    yield return ins;
   }
  }
 }
 [HarmonyLib.HarmonyPatch(typeof(CharacterAnimEvent),"CustomFixedUpdate")]
 static class AttackSlowPatch
 {
  /// <summary>
  /// While the local player is slimed and attacking, an animator running at exactly speed 1 is set
  /// to AttackFactor; other speeds are left alone so other speed changes are not overwritten.
  /// </summary>
  static void Postfix(CharacterAnimEvent __instance)
  {
   if(LNE_MyrmidonViscositySystem._embabadoUntil<=UnityEngine.Time.time||__instance==null)return;
   Character c=__instance.m_character;if(c==null||c!=Player.m_localPlayer||!c.InAttack())return;
   UnityEngine.Animator animator=__instance.m_animator;
   if(animator!=null&&UnityEngine.Mathf.Abs(animator.speed-1f)<.001f)animator.speed=LNE_MyrmidonViscositySystem.AttackFactor;
  }
 }
 [HarmonyLib.HarmonyPatch(typeof(CharacterAnimEvent),"Speed")]
 static class AttackSpeedEventPatch
 {
  /// <summary>
  /// Scales the speed requested by animation events by the same factor while the local player is
  /// slimed.
  /// </summary>
  static void Prefix(CharacterAnimEvent __instance,ref float speedScale)
  {
   if(LNE_MyrmidonViscositySystem._embabadoUntil>UnityEngine.Time.time&&__instance!=null&&__instance.m_character==Player.m_localPlayer)
    speedScale*=LNE_MyrmidonViscositySystem.AttackFactor;
  }
 }
 [HarmonyLib.HarmonyPatch(typeof(Humanoid),"UseItem")]
 static class UseRawFishPatch
 {
  /// <summary>
  /// Runs before default-priority prefixes. For a Myrmidon eating raw fish it always skips the
  /// game's own handling, even when TryEatRawFish refuses.
  /// </summary>
  [HarmonyLib.HarmonyPriority(600)]
  static bool Prefix(Humanoid __instance,Inventory inventory,ItemDrop.ItemData item)
  {
   if(!(__instance is Player player)||player==null||player!=Player.m_localPlayer||!LNE_MyrmidonViscositySystem.IsRawFish(item)||!LNE_MyrmidonViscositySystem.IsMyrmidon(player)||
    !LNE_MyrmidonViscositySystem.Cfg(LNE_MyrmidonViscosityConfig.RawFish,true))return true;
   LNE_MyrmidonViscositySystem.TryEatRawFish(player,inventory??player.GetInventory(),item);return false;
  }
 }
 [HarmonyLib.HarmonyPatch(typeof(Player),"ConsumeItem")]
 static class ConsumeRawFishPatch
 {
  /// <summary>
  /// Same rule for direct consumption, reporting TryEatRawFish's outcome as the method's result.
  /// </summary>
  [HarmonyLib.HarmonyPriority(600)]
  static bool Prefix(Player __instance,Inventory inventory,ItemDrop.ItemData item,ref bool __result)
  {
   if(__instance==null||__instance!=Player.m_localPlayer||!LNE_MyrmidonViscositySystem.IsRawFish(item)||!LNE_MyrmidonViscositySystem.IsMyrmidon(__instance)||
    !LNE_MyrmidonViscositySystem.Cfg(LNE_MyrmidonViscosityConfig.RawFish,true))return true;
   __result=LNE_MyrmidonViscositySystem.TryEatRawFish(__instance,inventory??__instance.GetInventory(),item);return false;
  }
 }
 [HarmonyLib.HarmonyPatch(typeof(Player),"Load")]
 static class LoadRawFishPatch
 {
  /// <summary>
  /// When any player loads, saved food entries that hold raw fish are replaced with the generated
  /// consumable so their stats match the raw-fish profile; entries that cannot be built are left as
  /// they were.
  /// </summary>
  static void Postfix(Player __instance)
  {
   try
   {
    if(__instance?.m_foods==null)return;
    foreach(Player.Food food in __instance.m_foods)
    {
     if(food?.m_item==null||!LNE_MyrmidonViscositySystem.IsRawFish(food.m_item))continue;
     ItemDrop.ItemData cooked=LNE_MyrmidonViscositySystem.RawFood(food.m_item);if(cooked!=null)food.m_item=cooked;
    }
   }
   catch{}
  }
 }
 /// <summary>
 /// The player whose saved pool has already been loaded; set in UpdateLocal and cleared in the
 /// OnDestroy patch.
 /// </summary>
 static Player _loadedFor;
}
}
