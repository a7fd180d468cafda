/*
 * Declares the tunable settings for throwing a single one-handed axe and binding them through the
 * plugin's synced config, all under one group name. Init must run before any of the static entries
 * are read, since they stay null until then. Every float entry goes through Number, which attaches
 * its allowed range.
 */
using BepInEx.Configuration; namespace ObleTo.Systems;
internal static class LNE_TrollAxeThrowConfig {
    private const string Group = "Abilities - Troll Tribal";
    internal static ConfigEntry<bool> Enabled; internal static ConfigEntry<float> Stamina, DamageMultiplier, ReturnMultiplier, Range, Speed, Cooldown;
    internal static void Init(ObleToPlugin plugin) {
        // The trailing true argument is passed to SyncedConfig for this entry and for every
        // numeric entry built by Number.
        Enabled = plugin.SyncedConfig(Group,"Axe Throw Enabled",true,"Secondary attack (middle mouse) with a single one-handed axe throws it and it flies back to your hand. Dual axes keep their normal attack.",true);
        Stamina = Number(plugin,"Axe Throw Stamina",12,0,60,"Stamina cost to throw one axe. Frenzy reduces it like other attacks.");
        DamageMultiplier = Number(plugin,"Axe Throw Damage",1,.1f,3,"Weapon damage multiplier for the hit of a single thrown axe.");
        ReturnMultiplier = Number(plugin,"Axe Throw Return Damage",.5f,0,2,"Weapon damage multiplier for enemies the axe hits on its way back to your hand.");
        Range = Number(plugin,"Axe Throw Range",18,4,40,"Maximum distance before the axe turns back.");
        Speed = Number(plugin,"Axe Throw Speed",26,8,60,"Flight speed in meters per second.");
        Cooldown = Number(plugin,"Axe Throw Cooldown",.8f,0,10,"Seconds after catching the axe before it can be thrown again.");
    }
    /// <summary>
    /// Wraps the description in an AcceptableValueRange, so Range, for example, defaults to 18 and
    /// is bounded to 4..40.
    /// </summary>
    private static ConfigEntry<float> Number(ObleToPlugin p,string name,float value,float min,float max,string description)=>p.SyncedConfig(Group,name,value,new ConfigDescription(description,new AcceptableValueRange<float>(min,max)),true);
}
