/*
 * Selects the transport a web connection uses: TCP with MLLP, or HTTP.
 */
namespace IntegrationHost.Types
{
    public enum DravaZoWebConnectionTransport
    {
        TcpMllp,
        Http,
    }
}
