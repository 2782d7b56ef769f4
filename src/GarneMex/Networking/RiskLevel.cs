using System;

namespace GarneMex.Networking
{
    // Log verbosity levels (printMessageLevel, printStackTraceLevel).
    public class RiskLevel
    {
        /// <summary>
        /// Both default to 4, the same value BuildRisk uses for an empty list.
        /// </summary>
        public int PrintMessages = 4;
        public int PrintStackTraces = 4;
    }
}
