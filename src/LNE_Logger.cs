namespace ObleTo
{
    /// <summary>
    /// Verbose log that writes only while "Enable Debug Logs" is on. Callers add their own prefix.
    /// </summary>
    internal static class LNE_Logger
    {
        internal static void Debug(string message)
        {
            if (LNE_RaceServerConfig.EnableDebugLogs?.Value != true) return;
            ObleToPlugin.ObleToLogger.LogInfo(message);
        }
    }
}
