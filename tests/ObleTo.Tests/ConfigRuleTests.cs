/*
 * Tests the pure parsing rules. One turns config group and entry names into file sections and
 * keys; the others turn stat text into a status effect's damage modifiers and skills. No started
 * plug-in is needed, so the class stays outside the plugin collection and builds its
 * ObleToSE_Stats with ScriptableObject.CreateInstance.
 */
using System.Linq;
using ObleTo;
using UnityEngine;
using Xunit;

namespace ObleTo.Tests
{
    // The rules that turn config text into sections and race stats (J6, J11).
    public sealed class ConfigRuleTests
    {
        /// <summary>
        /// Traced cases: "Race - Dwarf" maps to "11 - Dwarf", with the name placed under "Stats -
        /// ". Spaces around the group are trimmed. "Race Form" uses the "Form - " key prefix. A
        /// combat-balance name that starts with a race name moves to that race's section. Blank
        /// input falls through to "99 - Other" and "Setting".
        /// </summary>
        [Theory]
        [InlineData("Race - Dwarf", "Health", "11 - Dwarf", "Stats - Health")]
        [InlineData(" Race - Gnome ", "Health", "70 - Gnome", "Stats - Health")]
        [InlineData("Race Form - Gnome", "Speed", "70 - Gnome", "Form - Speed")]
        [InlineData("2 - Combat Balance", "Abyssal Myrmidon Swim Speed", "41 - Abyssal Myrmidon", "Aquatic - Swim Speed")]
        [InlineData("", " ", "99 - Other", "Setting")]
        public void Sections_AliasFirstThenPrefixRulesThenOther(string group, string name, string section, string key)
        {
            ObleToPlugin.ResolveConfigIdentity(group, name, out string category, out string entry);
            Assert.Equal((section, key), (category, entry));
        }

        [Fact]
        public void DamageMods_ReadBothLanguagesAndSkipBadEntries()
        {
            ObleToSE_Stats se = ScriptableObject.CreateInstance<ObleToSE_Stats>();
            // Trace: "Fire:Weak" is kept, and "hielo : muy resistente" is read as Frost and
            // VeryResistant, with the spaces around the colon ignored. The empty entry, the
            // unknown "Bogus", the colon-less "Fire" and "Slash:Sturdy" are all dropped, leaving
            // two mods in input order.
            LNE_RaceDamageModParser.ApplyDamageMods(se, "Fire:Weak, hielo : muy resistente,,Bogus:Weak, Fire, Slash:Sturdy");
            Assert.Equal(new[] { (HitData.DamageType.Fire, HitData.DamageModifier.Weak), (HitData.DamageType.Frost, HitData.DamageModifier.VeryResistant) },
                se.m_mods.Select(m => (m.m_type, m.m_modifier)));
            // A blank string leaves no mods, so each call replaces what an earlier call set.
            LNE_RaceDamageModParser.ApplyDamageMods(se, " ");
            Assert.Empty(se.m_mods);
        }

        [Fact]
        public void Skills_AddUpAliasesAndDropZeroUnknownAndMalformed()
        {
            ObleToSE_Stats se = ScriptableObject.CreateInstance<ObleToSE_Stats>();
            // "Axes:5" and "hacha:3" add up on Axes to 8. "Run:0", the unknown "Flying", the
            // valueless "Bows" and the non-numeric "Swords:x" are dropped, leaving one skill.
            LNE_RaceSkillParser.ApplySkills(se, "Axes:5, hacha:3, Run:0, Flying:4, Bows, Swords:x");
            Assert.Equal(8f, se.extraSkills[Skills.SkillType.Axes]);
            Assert.Single(se.extraSkills);
            // null is accepted and empties the skills set by the earlier call.
            LNE_RaceSkillParser.ApplySkills(se, null);
            Assert.Empty(se.extraSkills);
        }
    }
}
