namespace GarneMex.Queues
{
    /// <summary>
    /// Parameterless, so handlers get no data and must read any state themselves.
    /// </summary>
    public delegate void QueueHandlerEventHandler();

    /// <summary>
    /// Possible ACD queue properties
    /// </summary>
    public enum QueueStatus
    {
        Offline,
        Online,
        Paused,
        Unknown
    }
}
