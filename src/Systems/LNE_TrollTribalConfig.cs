/*
 * Registers the troll tribal ability settings through plugin.SyncedConfig in the "Abilities -
 * Troll Tribal" section, then registers the axe-throw settings. Init must run before any static
 * entry here is read, because each stays null until then. Float settings go through Number, which
 * attaches an accepted range.
 */
namespace ObleTo.Systems;
using BepInEx.Configuration;
using UnityEngine;

internal static class LNE_TrollTribalConfig
{
    internal static ConfigEntry<bool> Enabled;
    /// <summary>
    /// All of these are assigned only by Init.
    /// </summary>
    internal static ConfigEntry<float> PassiveHeal,PassiveHealPerBoss,RegenPerBoss,FirePause,Gain,Decay,Duration,DurationPerBoss,Cooldown,Speed,StaminaReduction,MarkDuration,DamagePerStack;
    internal static ConfigEntry<KeyboardShortcut> Key;
    internal static void Init(ObleToPlugin plugin)
    {
        // Enabled is a bool, so it goes straight to SyncedConfig without a range.
        Enabled=plugin.SyncedConfig("Abilities - Troll Tribal","Enabled",true,"Enable ancestral regeneration, frenzy and tribal hunter for LNE_Troll.",true);
        PassiveHeal=Number(plugin,"Passive Healing Per Tick",1f,0f,5f,"Independent healing every five seconds; works without food. Suspended by fire. Zero disables the base amount.");
        PassiveHealPerBoss=Number(plugin,"Passive Healing Per Boss",.125f,0f,1f,"Additional health restored per five-second tick for each unique personal boss. Default reaches two health per tick after Deep North.");
        RegenPerBoss=Number(plugin,"Regeneration Per Boss",.02f,0f,.05f,"Additional health regeneration multiplier per personally defeated boss. Base is the Troll race health regen setting. Each boss grants 7/8 of this configured legacy increment.");
        FirePause=Number(plugin,"Fire Suppression Seconds",6f,0f,30f,"Fire damage suppresses the racial regeneration bonus for this duration.");
        Gain=Number(plugin,"Frenzy Per Hit",8f,1f,25f,"Frenzy gained from confirmed direct bow, spear or axe hits on hostile creatures (thrown axes included). Maximum once every 0.35 seconds.");
        Decay=Number(plugin,"Frenzy Decay Per Second",4f,0f,20f,"Frenzy lost per second after eight seconds without a qualifying hit.");
        Duration=Number(plugin,"Frenzy Duration",8f,1f,30f,"Base active duration. Requires and consumes 100 frenzy; cannot gain frenzy while active.");
        DurationPerBoss=Number(plugin,"Frenzy Duration Per Boss",.5f,0f,2f,"Extra active seconds per personally defeated boss.");
        Cooldown=Number(plugin,"Frenzy Cooldown",35f,0f,180f,"Cooldown in seconds after frenzy ends.");
        Speed=Number(plugin,"Frenzy Attack Speed",.15f,0f,.35f,"Additional attack animation speed while frenzy is active.");
        StaminaReduction=Number(plugin,"Frenzy Attack Stamina Reduction",.15f,0f,.5f,"Reduction to attack stamina costs while frenzy is active.");
        MarkDuration=Number(plugin,"Prey Duration",10f,3f,30f,"Base duration refreshed by confirmed bow, spear or axe hits. Bonemass, Yagluth and Deep North each add two seconds.");
        DamagePerStack=Number(plugin,"Prey Damage Per Stack",.03f,0f,.08f,"Physical bow/spear/axe bonus per previous hit, up to four stacks. First hit only marks.");
        // The frenzy key passes false as the last SyncedConfig argument, while every other entry
        // here passes true. This matches its description as a local key binding.
        Key=plugin.SyncedConfig("Abilities - Troll Tribal","Frenzy Key",new KeyboardShortcut(KeyCode.H),"Activate frenzy at 100 points. Local key binding.",false);
        // Axe-throw settings are registered from here, after all tribal entries.
        LNE_TrollAxeThrowConfig.Init(plugin);
    }
    /// <summary>
    /// Wraps a float in a ConfigDescription with an AcceptableValueRange of min..max. Every default
    /// passed by Init lies inside its range; for example, 35 lies in 0..180 and 10 lies in 3..30.
    /// </summary>
    static ConfigEntry<float> Number(ObleToPlugin p,string name,float value,float min,float max,string description)=>p.SyncedConfig("Abilities - Troll Tribal",name,value,new ConfigDescription(description,new AcceptableValueRange<float>(min,max)),true);
}
