namespace GarneMex.SoftphoneManager
{
    /// <summary>
    /// Represents the state of a softphone call
    /// </summary>
    public enum SoftphoneCallState
    {
        Terminated = 1,
        Ringing = 2,
        Connected = 4,
        /// <summary>
        /// Explicit values are not in order: Paused is 3, below Connected's 4.
        /// </summary>
        Paused = 3,
    }
}
