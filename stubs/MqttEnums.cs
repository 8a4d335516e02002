// Stand-in for the M2Mqtt library (uPLibrary.Networking.M2Mqtt), which no registry here serves.
namespace uPLibrary.Networking.M2Mqtt
{
    public enum MqttSslProtocols
    {
        TLSv1_2
    }

    public enum MqttProtocolVersion
    {
        Version_3_1_1 = 4
    }
}
