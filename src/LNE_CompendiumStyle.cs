/*
 * Adds a themed, bilingual guide panel to a lineage compendium page. Apply looks up the page label
 * in a fixed theme table. On a match it recolors four specific color tags in the body with that
 * theme's palette. It then inserts a panel with the level, role, play tip, limit and progression
 * text directly after the body's first line. An empty body or an unknown label is returned
 * unchanged, so callers can pass every page through it.
 */
using System;
using System.Collections.Generic;

namespace ObleTo
{
    /// <summary>
    /// Stateless helper; the only state is the read-only Themes table, so Apply needs no setup and
    /// may be called repeatedly.
    /// </summary>
    internal static class LNE_CompendiumStyle
    {
        /// <summary>
        /// The tier argument is zero-based and is shown as one-based out of nine. The spanish flag
        /// picks every translated string at once. The progressRule argument is inserted verbatim,
        /// with no color and no translation.
        /// </summary>
        internal static string Apply(string label, string body, int tier, bool spanish, string progressRule)
        {
            // Label lookup is ordinal, so it must match a table key exactly, including case,
            // accents and the combined "Spanish / English" form. Otherwise the body gets neither
            // recoloring nor a panel.
            if (string.IsNullOrEmpty(body) || !Themes.TryGetValue(label, out Theme t)) return body;
            // Only these exact tag strings are rewritten. The first three map to the theme's
            // title, section and value colors, and the fourth always maps to one fixed color
            // whatever the theme. Tags written with different casing or other hex values are left
            // as they are.
            body = body.Replace("<color=#E89A2F>", "<color=" + t.Title + ">").Replace("<color=#D9A441>", "<color=" + t.Section + ">").Replace("<color=#F2A23A>", "<color=" + t.Value + ">").Replace("<color=#C8B79A>", "<color=#CFD5DD>");
            // Clamps the tier so the displayed level stays within 1..9. For example, -3 becomes 0
            // and shows "1 / 9", while 12 becomes 8 and shows "9 / 9".
            tier = Math.Max(0, Math.Min(8, tier));
            // The panel starts and ends with a newline, so it sits on its own lines wherever it is
            // inserted. The limit line always uses one fixed color instead of a theme color, and
            // section headings are bolded inside the theme's section color.
            string panel = "\n" + Color(t.Value, (spanish ? "Nivel racial " : "Lineage level ") + (tier + 1) + " / 9") + " · " + Color("#CFD5DD", spanish ? t.RoleEs : t.RoleEn) + "\n\n" +
                Color(t.Section, "<b>" + (spanish ? "CÓMO JUGAR" : "HOW TO PLAY") + "</b>") + "\n• " + (spanish ? t.PlayEs : t.PlayEn) + "\n• " + Color("#EFA58C", spanish ? t.LimitEs : t.LimitEn) + "\n\n" +
                Color(t.Section, "<b>" + (spanish ? "PROGRESIÓN PERSONAL" : "PERSONAL PROGRESSION") + "</b>") + "\n" + progressRule + "\n" + Color("#CFD5DD", spanish ? "Los hitos nombrados por jefe indican el rango equivalente de la progresión clásica. Los valores de abajo reflejan tu progreso y la configuración actual." : "Boss-named milestones indicate the equivalent rank in classic progression. Values below reflect your progress and current settings.") + "\n";
            // The panel goes right after the first line, which sits above the rest of the body.
            // For example, "Title\nRest" becomes "Title\n" + panel + "Rest".
            int end = body.IndexOf('\n');
            // With no newline, the whole body counts as the first line and the panel is appended
            // after an added line break. Because the panel itself begins with a newline, a blank
            // line then separates the two.
            return end < 0 ? body + "\n" + panel : body.Insert(end + 1, panel);
        }
        /// <summary>
        /// Wraps text in a rich-text color tag. Neither argument is escaped, so any tags inside
        /// value are kept and render inside this color.
        /// </summary>
        private static string Color(string color, string value) => "<color=" + color + ">" + value + "</color>";
        /// <summary>
        /// Immutable per-lineage styling: three colors used for tag replacement and headings, plus
        /// Spanish and English pairs for the role, play tip and limit lines.
        /// </summary>
        private sealed class Theme
        {
            /// <summary>
            /// Title, Section and Value hold color codes inserted straight into color tags. The
            /// remaining six fields are display text, with Es fields shown when spanish is true and
            /// En fields otherwise.
            /// </summary>
            internal readonly string Title, Section, Value, RoleEs, RoleEn, PlayEs, PlayEn, LimitEs, LimitEn;
            /// <summary>
            /// Arguments are positional, and each pair is ordered Spanish then English. Swapping
            /// them shows text in the wrong language without any error.
            /// </summary>
            internal Theme(string title, string section, string value, string roleEs, string roleEn, string playEs, string playEn, string limitEs, string limitEn)
            { Title = title; Section = section; Value = value; RoleEs = roleEs; RoleEn = roleEn; PlayEs = playEs; PlayEn = playEn; LimitEs = limitEs; LimitEn = limitEn; }
        }
        /// <summary>
        /// Keys are the exact labels Apply receives, compared ordinally. Two entries, Goblin
        /// Fortune and Fuling Fortune, hold identical values, so both labels produce the same
        /// styling.
        /// </summary>
        private static readonly Dictionary<string, Theme> Themes = new Dictionary<string, Theme>(StringComparer.Ordinal)
        {
            ["Adaptabilidad Humana / Human Adaptability"] = new Theme("#F0D28B", "#DFB76F", "#FFE4A9", "Aprendizaje · versatilidad · progreso", "Learning · versatility · progression", "Practica las habilidades que quieras desarrollar: Adaptabilidad aumenta su experiencia sin activar una técnica.", "Practice the skills you want to develop: Adaptability increases their experience without activating an ability.", "La bonificación mejora la experiencia obtenida; no concede niveles de habilidad instantáneos.", "The bonus improves earned experience; it does not grant instant skill levels."),
            ["Maestría Arcana / Arcane Mastery"] = new Theme("#CAA8FF", "#AE9CE8", "#A9E4FF", "Magia · reserva de Eitr · protección", "Magic · Eitr reserve · protection", "Alterna proyectiles y barrera; reserva Eitr antes de cargar un disparo o proteger a otros.", "Alternate projectiles and barriers; save Eitr before charging a shot or protecting others.", "La carga puede sobrecargarse y herir a jugadores cercanos. Suelta la tecla antes del límite.", "Charging can overload and hurt nearby players. Release the key before the limit."),
            ["Maestría Enana / Dwarven Mastery"] = new Theme("#F0C580", "#DDA665", "#FFE0A0", "Minería · forja · reparación", "Mining · forging · repair", "Usa el radar para localizar yacimientos y consulta las probabilidades antes de fabricar equipo.", "Use the radar to find deposits and check the chances before crafting equipment.", "Las calidades de forja son probabilísticas; fabricar una pieza no garantiza una Obra Maestra.", "Forge qualities are random; crafting an item does not guarantee a Masterwork."),
            ["Ingenio Dvergr / Dvergr Ingenuity"] = new Theme("#86DFE6", "#6CC5D9", "#B2F0FF", "Artesanía arcana · refinamiento · comercio", "Arcane crafting · refining · trade", "Combina el ahorro de materiales mágicos, el Eitr refinado adicional y los descuentos con Haldor.", "Combine magic material savings, extra refined Eitr and Haldor discounts.", "Las ventajas dependen de los sistemas habilitados por el servidor y del tipo de recurso o acción.", "Benefits depend on the systems enabled by the server and the resource or action type."),
            ["Fortuna Goblin / Goblin Fortune"] = new Theme("#C1E879", "#9CCC65", "#FFE092", "Botín · sigilo · manos rápidas", "Loot · stealth · quick hands", "Combina el sigilo con tus ventajas de saqueo y revisa la probabilidad real de hurto que muestra esta guía.", "Combine stealth with your looting perks and check the actual pickpocket chance shown in this guide.", "Los efectos de fortuna son probabilísticos; no se activan en cada intento.", "Fortune effects are random; they do not trigger on every attempt."),
            ["Fortuna Fuling / Fuling Fortune"] = new Theme("#C1E879", "#9CCC65", "#FFE092", "Botín · sigilo · manos rápidas", "Loot · stealth · quick hands", "Combina el sigilo con tus ventajas de saqueo y revisa la probabilidad real de hurto que muestra esta guía.", "Combine stealth with your looting perks and check the actual pickpocket chance shown in this guide.", "Los efectos de fortuna son probabilísticos; no se activan en cada intento.", "Fortune effects are random; they do not trigger on every attempt."),
            ["Pisotón Tauren / Tauren Stomp"] = new Theme("#E6BE84", "#CDA478", "#F5DBAD", "Combate cercano · área · control", "Close combat · area · control", "Acércate antes de pisotear y conserva estamina para aprovechar el control o retirarte después.", "Close the distance before stomping and save stamina to exploit the control or retreat afterwards.", "El radio determina a quién alcanzas; las restricciones de control contra jugadores se indican abajo.", "The radius determines who you hit; player control restrictions are listed below."),
            ["Peñasco Primordial / Primordial Boulder"] = new Theme("#C4D8ED", "#9FB8D5", "#E1EDFA", "Piedra · impacto · daño de área", "Stone · impact · area damage", "Lleva piedra en el inventario y apunta al centro de los grupos para aprovechar el impacto del peñasco.", "Carry Stone in your inventory and aim at the center of groups to exploit the boulder impact.", "Lanzar consume piedra y estamina. Revisa el coste actual: cambia con el dominio y la configuración.", "Throwing consumes Stone and stamina. Check the current cost: it changes with mastery and configuration."),
            ["Fuego Viviente / Living Fire"] = new Theme("#FFB078", "#F28A65", "#FFD39B", "Vida · carbón · fuego", "Health · coal · fire", "Aprovecha las acumulaciones de carbón y revisa tu vida antes de usar Autoimolación.", "Use your coal stacks and check your health before using Self-Immolation.", "Autoimolación consume vida máxima como coste; la recarga limita su uso continuo.", "Self-Immolation costs a fraction of maximum health; its cooldown limits repeated use."),
            ["Núcleo de Niflheim / Niflheim Core"] = new Theme("#B8EBFF", "#83D3EE", "#D2F6FF", "Escarcha · armadura · canalización", "Frost · armor · channeling", "Alterna Corazón de Niflheim para protegerte y Aliento del Invierno para gastar Escarcha a distancia.", "Alternate Heart of Niflheim for protection and Breath of Winter to spend Frost at range.", "Agotar el núcleo provoca Deshielo: pierdes protección y no puedes generar Escarcha durante ese estado.", "Depleting the core triggers Thaw: you lose protection and cannot generate Frost during that state."),
            ["Corrupción Vil / Fel Corruption"] = new Theme("#B0ED84", "#8DCB69", "#CEFFA6", "Energía vil · venas · corrupción", "Fel energy · veins · corruption", "Decide entre curarte con Absorción de Corrupción o gastar energía en Erupción Vil.", "Choose between healing with Corruption Absorption or spending energy on Fel Eruption.", "La energía al máximo activa Sobrecarga: después del margen inicial empieza a drenar vida.", "Maximum energy triggers Overload: after the initial grace period it starts draining health."),
            ["Furia de Guerra Orca / Orc War Fury"] = new Theme("#EEB084", "#DB926A", "#FFD39A", "Furia · presión cuerpo a cuerpo · supervivencia", "Fury · melee pressure · survival", "Acumula Furia antes de activarla; usa Golpe Demoledor cuando puedas conectar el siguiente ataque físico.", "Build Fury before activating it; use Demolisher Strike when you can land the next physical attack.", "Tras gastar Furia llega el Agotamiento. Ferocidad no sustituye una curación y tiene su propia recarga.", "Spending Fury leads to Fatigue. Ferocity does not replace healing and has its own cooldown."),
            ["Maestro de Venenos / Master of Poisons"] = new Theme("#C6A0EE", "#AA86D7", "#BEED96", "Venenos · preparación · alquimia", "Poisons · preparation · alchemy", "Elige la toxina según el objetivo y revisa sus ingredientes, aplicación y duración antes del combate.", "Choose a toxin for your target and check ingredients, application and duration before combat.", "Cada veneno tiene sus propias reglas; consulta las recetas y compatibilidades de esta guía.", "Each poison has its own rules; check the recipes and compatibility in this guide."),
            ["Espíritus Gemelos / Twin Spirits"] = new Theme("#B2DCA7", "#8EBC92", "#D0ECC0", "Transformación · oso · ulv", "Transformation · bear · ulv", "Elige la forma según el combate y revisa los ataques y costes propios de cada espíritu.", "Choose a form for the encounter and check each spirit's attacks and costs.", "La duración, las recargas y las restricciones de equipo se detallan por forma; no comparten todos sus valores.", "Duration, cooldowns and equipment restrictions are listed by form; their values are not all shared."),
            ["Maldición Lunar / Lunar Curse"] = new Theme("#CACBFF", "#A7ADE7", "#E2E2FF", "Luna · transformación · combate salvaje", "Moon · transformation · feral combat", "Planifica cuándo transformarte y consulta cómo la noche y la Maldición Lunar cambian tu combate.", "Plan your transformation and check how night and the Lunar Curse change your combat.", "La transformación puede restringir el equipo. Revisa su duración y recarga antes de activarla.", "Transformation can restrict equipment. Check its duration and cooldown before activating it."),
            ["Dominio Eterno / Eternal Mastery"] = new Theme("#D4BAF4", "#B69BDC", "#E5D7FF", "Forma etérea · evasión · inmortalidad", "Ethereal form · evasion · immortality", "Usa la forma etérea para reposicionarte y administra Inmortalidad como una defensa con reglas propias.", "Use ethereal form to reposition and manage Immortality as a defense with its own rules.", "Poder atravesar obstáculos o atacar en forma etérea depende de las opciones del servidor.", "Passing through obstacles or attacking in ethereal form depends on server settings."),
            ["Carne Corrupta / Corrupted Flesh"] = new Theme("#B8D18C", "#9CB572", "#D7E8AD", "Canibalismo · etapas · crecimiento permanente", "Cannibalism · stages · permanent growth", "Busca los cadáveres que exige tu etapa actual; el contador y la siguiente recompensa aparecen en esta página.", "Find the corpses required by your current stage; the counter and next reward appear on this page.", "Las etapas de Carne Corrupta y el progreso personal de jefes son avances distintos.", "Corrupted Flesh stages and personal boss progression are separate tracks.")
        };
    }
}
