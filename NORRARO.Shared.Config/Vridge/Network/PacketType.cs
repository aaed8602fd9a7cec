/*
 * Packet.ToByteArray writes these as raw integers, so the phone and the client must agree on each
 * number; renumbering one breaks the exchange.
 */
namespace NORRARO.Shared.Config.Vridge.Network
{
    /// <summary>
    /// Second Int32 of every packet header.
    /// </summary>
    public enum PacketType
    {
        PacketRegistryDataOld = 1,
        PacketRegistryData = 2,
        PacketRegistryConnectionAccept = 3,
        PacketRegistryConnectionDeny = 4,
        PacketKeepAlivePoll = 5,
        PacketKeepAlipePollWithDirectConnect = 6,
        PacketGameStarting = 7,
        PacketGameStartingReconnect = 8,
        PacketMTU = 9,
        PacketResetTracking = 10
    }
}
