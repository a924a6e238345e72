/*
 * Lists KNXnet/IP service type identifiers on a ushort base, so each value casts directly to and
 * from a two-octet field.
 */
namespace ValreTra.Bus.Frames;

/// <summary>KNXnet/IP service type identifiers.</summary>
public enum ServiceType : ushort
{
    /// <summary>
    /// In this list the high octet groups services by family: 0x02 core, 0x03 device configuration,
    /// 0x04 tunnelling, 0x05 routing and 0x09 secure.
    /// </summary>
    SearchRequest = 0x0201,
    SearchResponse = 0x0202,
    SearchRequestExtended = 0x020B,
    SearchResponseExtended = 0x020C,
    DescriptionRequest = 0x0203,
    DescriptionResponse = 0x0204,
    ConnectRequest = 0x0205,
    ConnectResponse = 0x0206,
    ConnectionstateRequest = 0x0207,
    ConnectionstateResponse = 0x0208,
    DisconnectRequest = 0x0209,
    DisconnectResponse = 0x020A,
    DeviceConfigurationRequest = 0x0310,
    DeviceConfigurationAck = 0x0311,
    TunnelingRequest = 0x0420,
    TunnelingAck = 0x0421,
    TunnelingFeatureGet = 0x0422,
    TunnelingFeatureResponse = 0x0423,
    TunnelingFeatureSet = 0x0424,
    TunnelingFeatureInfo = 0x0425,
    RoutingIndication = 0x0530,
    RoutingLostMessage = 0x0531,
    RoutingBusy = 0x0532,
    RoutingSystemBroadcast = 0x0533,

    // KNX IP Secure service types.
    SecureWrapper = 0x0950,
    SessionRequest = 0x0951,
    SessionResponse = 0x0952,
    SessionAuthenticate = 0x0953,
    SessionStatus = 0x0954,
}
