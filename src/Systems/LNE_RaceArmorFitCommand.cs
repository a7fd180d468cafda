/*
 * Registers the lnerace console command and an alias once the game terminal is initialised, and
 * turns each subcommand into a write to one of the static tuning values on LNE_RaceBonePositions.
 * Run reads the subcommand word and an optional number, clamps the number to that setting's range,
 * stores it, then increments SettingsVersion. Whether or not anything changed, Run ends by
 * printing one status line with the current values for the active race. Offsets for hand, back and
 * per-type back items go to setter methods that may return a message to echo. reset restores every
 * value and clears all item offsets.
 */
using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace ObleTo.Systems
{
    /// <summary>
    /// Console debug commands for the race overrides, so the helmet and
    /// the weapon scale can be tuned live without rebuilding or relogging:
    ///   lnerace armor 1.04 | armorhelmet 1.04 | weapon 1.25 | helmet 1.01 |
    ///                         hairphys on|off | reset
    /// The numbers are clamped to the ranges that stay safe in the body.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class LNE_RaceArmorFitCommand
    {
        /// <summary>
        /// Set on first registration so that a later run of the postfix does not create the two
        /// commands a second time; it is never cleared.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Usage text attached to both command names; it gives each subcommand an example value,
        /// with 0 meaning the race's own value for chest, legs, feet, small and spine.
        /// </summary>
        private const string Help = "Ajuste de armaduras de razas: lnerace | on | off | armor 1.04 | armorhelmet 1.04 | weapon 1.25 | helmet 1.0 | helmetfwd 0.03 | helmetup -0.02 | helmetright -0.01 (+ derecha, - izquierda) | helmetlength 1.1 (solo largo delante-atras) | hood 1 | hoodlength 1 | hoodfwd 0.02 | hoodup -0.02 | hoodright 0 (capuchas HelmetMage/HelmetMage_Ashlands) | righelmet 1.1 | righelmetfwd 0.02 | righelmetup -0.01 | righood 1.1 | righoodfwd 0.02 | righoodup -0.01 (cascos y capuchas rigeados, como el acolchado) | righelmetlength 1.1 | righelmetheight 0.9 | righelmetwidth 1 | righelmettilt 5 (grados, + = frente arriba) | righoodlength/height/width/tilt (lo mismo en capuchas) | softhips 1 (largo de la cadera en piezas con plumas sueltas, como el pecho de mago; 0 = como el resto) | backpos 0 0.02 -0.01 (adelante arriba derecha; backpos reset) | backtypepos espada 0 0.02 -0.01 (por tipo; list; espada reset; reset) | cape cloth/rigid/hide/off | capescale 0.7 (0 = auto) | chest 0.75 (0 = de la raza) | legs 0.9 (0 = de la raza) | feet 0.9 (0 = de la raza) | weaponpos 0.02 -0.01 0 (adelante arriba costado, mano derecha) | typepos 0.02 0 0 (solo el tipo de arma en la mano; typepos reset) | shieldpos 0 0 0.02 (escudo) | bowpos 0 0 0.02 (arco/ballesta) | hairphys on/off | small 0.76 (0 = de la raza) | spine 0.6 (flexión de la columna en los orcos, 1 = normal, 0 = de la raza) | hips 0.03 (bajar la cadera en metros, - = subir; hips reset = el de la raza) | helmetdebug [casco | pecho | piernas | capa | cinturon] (informe de esa parte del equipo: huesos, pesos y ajuste; en el log y en BepInEx/LNE_debug) | reset";

        /// <summary>
        /// Harmony skips this patch class when Prepare returns false, so a missing InitTerminal
        /// leaves the commands unregistered instead of failing the patch.
        /// </summary>
        private static bool Prepare() => AccessTools.Method(typeof(Terminal), "InitTerminal") != null;

        [HarmonyPostfix]
        private static void Postfix()
        {
            if (_registered) return;
            _registered = true;
            // The command objects are constructed and not stored; both names share the same Help
            // text and Run handler.
            new Terminal.ConsoleCommand("lnerace", Help, new Terminal.ConsoleEvent(Run));
            // Legacy alias for old command history.
            new Terminal.ConsoleCommand("lnetauren", Help, new Terminal.ConsoleEvent(Run));
        }

        private static void Run(Terminal.ConsoleEventArgs args)
        {
            // Index 1 holds the subcommand and index 2 onward its arguments, so lnerace armor 1.1
            // gives a[1] = armor and a[2] = 1.1.
            string[] a = args.Args;
            // With no subcommand nothing is changed and SettingsVersion is left as it is; only the
            // status line below is printed.
            if (a.Length >= 2)
            {
                // Lower-casing lets ARMOR match. The branches below are tried in order and the
                // first match wins, so typepos reset and backpos reset are handled by their own
                // branches before the generic offset branch that shares those keys.
                string key = a[1].ToLowerInvariant();
                // For chest, legs, feet, softhips, capescale, small and spine, a parsed value of 0
                // or below stores 0; the status line shows that as raza for chest, legs, feet and
                // small, auto for capescale and off for softhips. A positive value is clamped
                // instead, so chest 0.2 stores 0.5.
                float value = 0f;
                // hasValue is true only when a third word exists and parses with the invariant
                // culture, so 1,04 fails. The value-taking branches then do not match and the
                // setting is left unchanged, though SettingsVersion is still incremented.
                bool hasValue = a.Length >= 3 && float.TryParse(a[2], NumberStyles.Float, CultureInfo.InvariantCulture, out value);
                // helmetdebug passes the optional part name, or null when there is none, prints
                // the report and returns early, skipping the version increment and the status
                // line.
                if (key == "helmetdebug") { args.Context.AddString(LNE_RaceBonePositions.HelmetDebug(a.Length >= 3 ? a[2] : null)); return; }
                // Each number is clamped to its own range before it is stored: armor 2 stores 1.5,
                // weapon 0.1 stores 0.5 and righelmettilt -60 stores -45. For cape, only off,
                // rigid and hide are recognised (0, 2, 3); any other word, a typo included,
                // selects 1, shown as cloth. hairphys turns physics on only for the exact word on,
                // so hairphys yes turns it off.
                if (key == "on") LNE_RaceBonePositions.ArmorFitEnabled = true;
                else if (key == "off") LNE_RaceBonePositions.ArmorFitEnabled = false;
                else if (key == "armor" && hasValue) LNE_RaceBonePositions.ArmorInflate = Mathf.Clamp(value, 0.8f, 1.5f);
                else if (key == "armorhelmet" && hasValue) LNE_RaceBonePositions.ArmorHelmetMultiplier = Mathf.Clamp(value, 0.3f, 3f);
                else if (key == "weapon" && hasValue) LNE_RaceBonePositions.WeaponScale = Mathf.Clamp(value, 0.5f, 2.5f);
                else if (key == "helmet" && hasValue) LNE_RaceBonePositions.HelmetMultiplier = Mathf.Clamp(value, 0.3f, 3f);
                else if (key == "helmetlength" && hasValue) LNE_RaceBonePositions.HelmetLength = Mathf.Clamp(value, 0.5f, 2f);
                else if (key == "helmetfwd" && hasValue) LNE_RaceBonePositions.HelmetForward = Mathf.Clamp(value, -0.5f, 0.5f);
                else if (key == "helmetup" && hasValue) LNE_RaceBonePositions.HelmetUp = Mathf.Clamp(value, -0.5f, 0.5f);
                else if (key == "helmetright" && hasValue) LNE_RaceBonePositions.HelmetRight = Mathf.Clamp(value, -0.5f, 0.5f);
                else if (key == "hood" && hasValue) LNE_RaceBonePositions.HoodMultiplier = Mathf.Clamp(value, 0.3f, 3f);
                else if (key == "hoodlength" && hasValue) LNE_RaceBonePositions.HoodLength = Mathf.Clamp(value, 0.5f, 2f);
                else if (key == "hoodfwd" && hasValue) LNE_RaceBonePositions.HoodForward = Mathf.Clamp(value, -0.5f, 0.5f);
                else if (key == "hoodup" && hasValue) LNE_RaceBonePositions.HoodUp = Mathf.Clamp(value, -0.5f, 0.5f);
                else if (key == "hoodright" && hasValue) LNE_RaceBonePositions.HoodRight = Mathf.Clamp(value, -0.5f, 0.5f);
                else if (key == "righelmet" && hasValue) LNE_RaceBonePositions.RigHelmetScale = Mathf.Clamp(value, 0.5f, 2f);
                else if (key == "righelmetfwd" && hasValue) LNE_RaceBonePositions.RigHelmetForward = Mathf.Clamp(value, -0.3f, 0.3f);
                else if (key == "righelmetup" && hasValue) LNE_RaceBonePositions.RigHelmetUp = Mathf.Clamp(value, -0.3f, 0.3f);
                else if (key == "righood" && hasValue) LNE_RaceBonePositions.RigHoodScale = Mathf.Clamp(value, 0.5f, 2f);
                else if (key == "righoodfwd" && hasValue) LNE_RaceBonePositions.RigHoodForward = Mathf.Clamp(value, -0.3f, 0.3f);
                else if (key == "righoodup" && hasValue) LNE_RaceBonePositions.RigHoodUp = Mathf.Clamp(value, -0.3f, 0.3f);
                else if (key == "righelmetlength" && hasValue) LNE_RaceBonePositions.RigHelmetLength = Mathf.Clamp(value, 0.5f, 2f);
                else if (key == "righelmetheight" && hasValue) LNE_RaceBonePositions.RigHelmetHeight = Mathf.Clamp(value, 0.5f, 2f);
                else if (key == "righelmetwidth" && hasValue) LNE_RaceBonePositions.RigHelmetWidth = Mathf.Clamp(value, 0.5f, 2f);
                else if (key == "righelmettilt" && hasValue) LNE_RaceBonePositions.RigHelmetTilt = Mathf.Clamp(value, -45f, 45f);
                else if (key == "righoodlength" && hasValue) LNE_RaceBonePositions.RigHoodLength = Mathf.Clamp(value, 0.5f, 2f);
                else if (key == "righoodheight" && hasValue) LNE_RaceBonePositions.RigHoodHeight = Mathf.Clamp(value, 0.5f, 2f);
                else if (key == "righoodwidth" && hasValue) LNE_RaceBonePositions.RigHoodWidth = Mathf.Clamp(value, 0.5f, 2f);
                else if (key == "righoodtilt" && hasValue) LNE_RaceBonePositions.RigHoodTilt = Mathf.Clamp(value, -45f, 45f);
                else if (key == "softhips" && hasValue) LNE_RaceBonePositions.SoftHipsStretch = value <= 0f ? 0f : Mathf.Clamp(value, 0.5f, 2.5f);
                else if (key == "cape" && a.Length >= 3) { string m = a[2].ToLowerInvariant(); LNE_RaceBonePositions.CapeMode = m == "off" ? 0 : (m == "rigid" ? 2 : (m == "hide" ? 3 : 1)); }
                else if (key == "chest" && hasValue) LNE_RaceBonePositions.TorsoArmorOverride = value <= 0f ? 0f : Mathf.Clamp(value, 0.5f, 1.5f);
                else if (key == "legs" && hasValue) LNE_RaceBonePositions.LegArmorOverride = value <= 0f ? 0f : Mathf.Clamp(value, 0.5f, 1.5f);
                else if (key == "feet" && hasValue) LNE_RaceBonePositions.FeetArmorOverride = value <= 0f ? 0f : Mathf.Clamp(value, 0.5f, 1.5f);
                else if (key == "typepos" && a.Length >= 3 && a[2].ToLowerInvariant() == "reset") { string typeReset = LNE_RaceBonePositions.SetHandItemOffset(null, Vector3.zero, true); if (typeReset != null) args.Context.AddString(typeReset); }
                else if (key == "backpos" && a.Length >= 3 && a[2].ToLowerInvariant() == "reset") { string backReset = LNE_RaceBonePositions.SetBackItemOffset(Vector3.zero, true); if (backReset != null) args.Context.AddString(backReset); }
                else if (key == "backtypepos")
                {
                    // Exactly three words ending in list prints the fixed type names and then the
                    // current per-type offsets.
                    if (a.Length == 3 && a[2].Equals("list", StringComparison.OrdinalIgnoreCase))
                    {
                        args.Context.AddString("Tipos: espada, mandoble, hacha, hachagrande, maza, mazo, cuchillo, atgeir, lanza, pico, baston, arco, ballesta, escudo, antorcha, herramienta, caña, otro.");
                        args.Context.AddString(LNE_RaceBonePositions.BackItemTypeOffsetStatus(CultureInfo.InvariantCulture));
                    }
                    else if (a.Length == 3 && a[2].Equals("reset", StringComparison.OrdinalIgnoreCase))
                    {
                        // A null type name with the reset flag is passed for the bare reset form;
                        // a non-null return is a message for the console.
                        string reset = LNE_RaceBonePositions.SetBackTypeItemOffset(null, Vector3.zero, true);
                        if (reset != null) args.Context.AddString(reset);
                    }
                    else if (a.Length == 4 && a[3].Equals("reset", StringComparison.OrdinalIgnoreCase))
                    {
                        // Four words ending in reset name one type, as in backtypepos espada
                        // reset; the type word is passed as typed, so matching it is up to the
                        // setter.
                        string reset = LNE_RaceBonePositions.SetBackTypeItemOffset(a[2], Vector3.zero, true);
                        if (reset != null) args.Context.AddString(reset);
                    }
                    else
                    {
                        float btx, bty, btz;
                        // Needs exactly six words, a type plus three numbers, each parsed with the
                        // invariant culture; any other count or a bad number prints the usage line
                        // and changes nothing here.
                        if (a.Length == 6
                            && float.TryParse(a[3], NumberStyles.Float, CultureInfo.InvariantCulture, out btx)
                            && float.TryParse(a[4], NumberStyles.Float, CultureInfo.InvariantCulture, out bty)
                            && float.TryParse(a[5], NumberStyles.Float, CultureInfo.InvariantCulture, out btz))
                        {
                            // Unlike the generic offset branch below, these three components are
                            // forwarded without clamping.
                            string reset = LNE_RaceBonePositions.SetBackTypeItemOffset(a[2], new Vector3(btx, bty, btz), false);
                            if (reset != null) args.Context.AddString(reset);
                        }
                        else args.Context.AddString("Uso: lnerace backtypepos espada 0 0.02 -0.01 | espada reset | list | reset");
                    }
                }
                else if ((key == "weaponpos" || key == "shieldpos" || key == "bowpos" || key == "typepos" || key == "backpos") && hasValue)
                {
                    // The first component is the value already parsed from a[2]; the other two
                    // default to 0.
                    Vector3 v = new Vector3(value, 0f, 0f);
                    // Reads a[3] and a[4] when present, and a word that does not parse leaves its
                    // component at 0. Example: weaponpos 0.02 abc 0.5 gives (0.02, 0, 0.5) before
                    // clamping.
                    for (int i = 1; i < 3 && a.Length > 2 + i; i++)
                    {
                        float extra;
                        if (float.TryParse(a[2 + i], NumberStyles.Float, CultureInfo.InvariantCulture, out extra)) v[i] = extra;
                    }
                    // Every component is clamped to ±0.3, so the example above is stored as (0.02,
                    // 0, 0.3).
                    for (int i = 0; i < 3; i++) v[i] = Mathf.Clamp(v[i], -0.3f, 0.3f);
                    // backpos goes to the single back offset; the hand keys map to the slot labels
                    // arma, escudo and arco, and typepos passes null.
                    string handReset = key == "backpos" ? LNE_RaceBonePositions.SetBackItemOffset(v, false)
                        : LNE_RaceBonePositions.SetHandItemOffset(key == "weaponpos" ? "arma" : key == "shieldpos" ? "escudo" : key == "bowpos" ? "arco" : null, v, false);
                    if (handReset != null) args.Context.AddString(handReset);
                }
                else if (key == "hairphys" && a.Length >= 3) LNE_RaceBonePositions.HairPhysics = a[2].ToLowerInvariant() == "on";
                else if (key == "capescale" && hasValue) LNE_RaceBonePositions.CapeScale = value <= 0f ? 0f : Mathf.Clamp(value, 0.3f, 2.5f);
                else if (key == "small" && hasValue) LNE_RaceBonePositions.SmallBodyOverride = value <= 0f ? 0f : Mathf.Clamp(value, 0.3f, 1f);
                else if (key == "spine" && hasValue) LNE_RaceBonePositions.SpineFlexOverride = value <= 0f ? 0f : Mathf.Clamp(value, 0.1f, 1f);
                else if (key == "hips" && a.Length >= 3 && a[2].ToLowerInvariant() == "reset") LNE_RaceBonePositions.HipsExtraOverride = float.NaN;
                else if (key == "hips" && hasValue) LNE_RaceBonePositions.HipsExtraOverride = Mathf.Clamp(value, -0.3f, 0.3f);
                else if (key == "reset")
                {
                    // Puts back fixed values for everything this command can set. Helmet, hood and
                    // hips values become NaN, the value the status line reports for hips as the
                    // race's own. Rig shape values return to a neutral 1 for scale and 0 for
                    // offset or tilt, and the zero overrides go back to raza, auto or off.
                    LNE_RaceBonePositions.ArmorFitEnabled = true;
                    LNE_RaceBonePositions.ArmorInflate = 1.04f;
                    LNE_RaceBonePositions.ArmorHelmetMultiplier = 1f;
                    LNE_RaceBonePositions.WeaponScale = 1.25f;
                    LNE_RaceBonePositions.HelmetMultiplier = float.NaN;
                    LNE_RaceBonePositions.HelmetLength = float.NaN;
                    LNE_RaceBonePositions.HelmetForward = float.NaN;
                    LNE_RaceBonePositions.HelmetUp = float.NaN;
                    LNE_RaceBonePositions.HelmetRight = float.NaN;
                    LNE_RaceBonePositions.HoodMultiplier = float.NaN;
                    LNE_RaceBonePositions.HoodLength = float.NaN;
                    LNE_RaceBonePositions.HoodForward = float.NaN;
                    LNE_RaceBonePositions.HoodUp = float.NaN;
                    LNE_RaceBonePositions.HoodRight = float.NaN;
                    LNE_RaceBonePositions.RigHelmetScale = 1f;
                    LNE_RaceBonePositions.RigHelmetForward = 0f;
                    LNE_RaceBonePositions.RigHelmetUp = 0f;
                    LNE_RaceBonePositions.RigHoodScale = 1f;
                    LNE_RaceBonePositions.RigHoodForward = 0f;
                    LNE_RaceBonePositions.RigHoodUp = 0f;
                    LNE_RaceBonePositions.RigHelmetLength = 1f;
                    LNE_RaceBonePositions.RigHelmetHeight = 1f;
                    LNE_RaceBonePositions.RigHelmetWidth = 1f;
                    LNE_RaceBonePositions.RigHelmetTilt = 0f;
                    LNE_RaceBonePositions.RigHoodLength = 1f;
                    LNE_RaceBonePositions.RigHoodHeight = 1f;
                    LNE_RaceBonePositions.RigHoodWidth = 1f;
                    LNE_RaceBonePositions.RigHoodTilt = 0f;
                    LNE_RaceBonePositions.SoftHipsStretch = 1f;
                    // 1 is the mode the cape branch picks for cloth.
                    LNE_RaceBonePositions.CapeMode = 1;
                    LNE_RaceBonePositions.CapeScale = 0f;
                    LNE_RaceBonePositions.HairPhysics = false;
                    LNE_RaceBonePositions.TorsoArmorOverride = 0f;
                    LNE_RaceBonePositions.SmallBodyOverride = 0f;
                    LNE_RaceBonePositions.LegArmorOverride = 0f;
                    LNE_RaceBonePositions.FeetArmorOverride = 0f;
                    LNE_RaceBonePositions.SpineFlexOverride = 0f;
                    LNE_RaceBonePositions.HipsExtraOverride = float.NaN;
                    // Item offsets are cleared through the setter-side reset methods rather than
                    // by assigning fields here.
                    LNE_RaceBonePositions.ResetHandItemOffsets();
                    LNE_RaceBonePositions.ResetBackItemOffsets();
                }
                // Incremented for every subcommand that gets this far, including unknown keys,
                // failed parses and the usage-message path of backtypepos.
                LNE_RaceBonePositions.SettingsVersion++;
            }
            // The status line is built with the invariant culture, so decimals always use a dot,
            // matching how the numbers are parsed above.
            CultureInfo ci = CultureInfo.InvariantCulture;
            // Helmet values are read back through HeadwearFor for the active race (false for
            // helmet, true for hood), so they show what that method resolves rather than the raw
            // fields. The cape index is clamped to 0..3 so that an out-of-range CapeMode cannot
            // overrun the four names. hips gets a (raza) suffix while its override is NaN.
            args.Context.AddString("LNE razas (" + (LNE_RaceBonePositions.ActiveRace ?? "sin raza activa") + "): "
                + (LNE_RaceBonePositions.ArmorFitEnabled ? "on" : "off")
                + " | armor " + LNE_RaceBonePositions.ArmorInflate.ToString("0.###", ci)
                + " | armorhelmet " + LNE_RaceBonePositions.ArmorHelmetMultiplier.ToString("0.###", ci)
                + " | weapon " + LNE_RaceBonePositions.WeaponScale.ToString("0.###", ci)
                + " | helmet " + LNE_RaceBonePositions.HeadwearFor(LNE_RaceBonePositions.ActiveRace, false).Scale.ToString("0.###", ci)
                + " | helmetlength " + LNE_RaceBonePositions.HeadwearFor(LNE_RaceBonePositions.ActiveRace, false).Length.ToString("0.###", ci)
                + " | hood " + LNE_RaceBonePositions.HoodFitText(ci)
                + " | righelmet " + LNE_RaceBonePositions.RigHelmetScale.ToString("0.##", ci) + " fwd " + LNE_RaceBonePositions.RigHelmetForward.ToString("0.###", ci) + " up " + LNE_RaceBonePositions.RigHelmetUp.ToString("0.###", ci)
                + " | righood " + LNE_RaceBonePositions.RigHoodScale.ToString("0.##", ci) + " fwd " + LNE_RaceBonePositions.RigHoodForward.ToString("0.###", ci) + " up " + LNE_RaceBonePositions.RigHoodUp.ToString("0.###", ci)
                + " | forma casco " + LNE_RaceBonePositions.RigShapeText(false, ci)
                + " | forma capucha " + LNE_RaceBonePositions.RigShapeText(true, ci)
                + " | softhips " + (LNE_RaceBonePositions.SoftHipsStretch > 0f ? LNE_RaceBonePositions.SoftHipsStretch.ToString("0.##", ci) : "off")
                + " | backpos " + LNE_RaceBonePositions.BackItemOffsetStatus(ci)
                + " | backtypepos " + LNE_RaceBonePositions.BackItemTypeOffsetStatus(ci)
                + " | helmetfwd " + LNE_RaceBonePositions.HelmetForwardText(ci)
                + " | helmetup " + LNE_RaceBonePositions.HelmetUpText(ci)
                + " | helmetright " + LNE_RaceBonePositions.HeadwearFor(LNE_RaceBonePositions.ActiveRace, false).Right.ToString("0.###", ci)
                + " | hoodright " + LNE_RaceBonePositions.HeadwearFor(LNE_RaceBonePositions.ActiveRace, true).Right.ToString("0.###", ci)
                + " | cape " + new[] { "off", "cloth", "rigid", "hide" }[Mathf.Clamp(LNE_RaceBonePositions.CapeMode, 0, 3)]
                + " | capescale " + (LNE_RaceBonePositions.CapeScale > 0f ? LNE_RaceBonePositions.CapeScale.ToString("0.##", ci) : "auto")
                + " | chest " + (LNE_RaceBonePositions.TorsoArmorOverride > 0f ? LNE_RaceBonePositions.TorsoArmorOverride.ToString("0.##", ci) : "raza")
                + " | legs " + (LNE_RaceBonePositions.LegArmorOverride > 0f ? LNE_RaceBonePositions.LegArmorOverride.ToString("0.##", ci) : "raza")
                + " | feet " + (LNE_RaceBonePositions.FeetArmorOverride > 0f ? LNE_RaceBonePositions.FeetArmorOverride.ToString("0.##", ci) : "raza")
                + LNE_RaceBonePositions.HandItemOffsetStatus()
                + " | hairphys " + (LNE_RaceBonePositions.HairPhysics ? "on" : "off")
                + " | small " + (LNE_RaceBonePositions.SmallBodyOverride > 0f ? LNE_RaceBonePositions.SmallBodyOverride.ToString("0.##", ci) : "raza")
                + " | spine " + LNE_RaceBonePositions.SpineFlexFor(LNE_RaceBonePositions.ActiveRace).ToString("0.##", ci)
                + " | hips " + LNE_RaceBonePositions.HipsExtraFor(LNE_RaceBonePositions.ActiveRace).ToString("0.###", ci) + (float.IsNaN(LNE_RaceBonePositions.HipsExtraOverride) ? " (raza)" : ""));
        }
    }
}
