/*
 * Checks that switching the game language to German or Spanish gives the mod's own texts and its
 * bottle item name in that language. A text with no translation in the current language stays as
 * written or falls back to English. Switching back to English restores the English names.
 */
using ObleTo;
using UnityEngine;
using Xunit;

namespace ObleTo.Tests
{
    [Collection("plugin")]
    public sealed class LocalizationTests
    {
        [Fact]
        public void J4_EachLanguageGetsItsShippedTextsAndMissingOnesStayEnglish()
        {
            // Reads the name token the bottle prefab carries, so the check localizes whatever
            // token the item really uses.
            string bottle = ObjectDB.instance.GetItemPrefab("LNE_Botlereset").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            try
            {
                Localization.instance.SetLanguage("German");
                Assert.Equal("Abstammungs-Rücksetzflasche", LNE_Localization.English("Lineage Reset Bottle"));
                Assert.Equal("Abstammungs-Rücksetzflasche", Localization.instance.Localize(bottle));
                Assert.Equal("Not a shipped text", LNE_Localization.English("Not a shipped text"));
                // German has no entry for this key, so the English text is used.
                Assert.Equal("Available races:", Localization.instance.Localize("$lne_command_razas_available"));

                Localization.instance.SetLanguage("Spanish");
                Assert.Equal("Razas disponibles:", Localization.instance.Localize("$lne_command_razas_available"));
                Assert.Equal("hola", LNE_Localization.Select("hola", "hello"));
            }
            finally
            {
                // Restores English even when an assert fails, because every test in the collection
                // shares one started plug-in.
                Localization.instance.SetLanguage("English");
            }
            Assert.Equal("Lineage Reset Bottle", Localization.instance.Localize(bottle));
            Assert.Equal("hello", LNE_Localization.Select("hola", "hello"));
        }
    }
}
