namespace WantedExtensions
{
    /// <summary>
    /// The server peer a client is connected to. The server itself, or a client without a server
    /// peer, has none.
    /// </summary>
    internal static class ServerConnection
    {
        internal static long? CurrentPeerId(ZNet net)
        {
            if (net.IsServer()) return null;
            ZNetPeer peer = net.GetServerPeer();
            return peer == null ? (long?)null : peer.m_uid;
        }

        internal static bool IsCurrentServer(ZNet net, long sender) => CurrentPeerId(net) == sender;
    }
}
