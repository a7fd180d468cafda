namespace ObleTo.UI
{
    // Lineage picker of the character creator. The chosen lineage stays pending until the new
    // character enters the world.
    public static class LNE_CharacterCreatorRaceUI
    {
        private static string _pendingRace;

        /// <summary>
        /// Drops the lineage picked in the creator, so an admin unlock is not undone when the
        /// character enters the world.
        /// </summary>
        public static void CancelPendingCreatorRace()
        {
            _pendingRace = null;
        }
    }
}
