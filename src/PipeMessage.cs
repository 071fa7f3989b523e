namespace MimeTor
{
    /// <summary>
    /// Messages exchanged with the filtering service. The number, not the name, goes on the wire,
    /// so the order must match the service's.
    /// </summary>
    public enum PipeMessage
    {
        UPDATE_CONFIG,
        NETWORK_RECONNECTED,
        OPEN_TERMS_AND_CONDITIONS,
        SHOW_BLOCK_MESSAGE,
        CENTRIFUGO_DISCONNECTED,
        CENTRIFUGO_CONNECTED,
        USER_LOGON,
        CLOSE_GUI,
        CHECK_CENTRIFUGO,
        HIGHWAY_REQUEST,
        HIGHWAY_RESPONSE,
        NOTIFICATION,
        CONNECT_NOTIFICATION,
        STICKY_NOTIFICATION,
        UNDEFINED
    }
}
