namespace MimeTor
{
    /// <summary>
    /// Outcome of ERPConnector's reachability probe over its ports.
    /// </summary>
    public enum HttpConnectionStatus
    {
        Success,
        Failure,
        Timeout
    }
}
