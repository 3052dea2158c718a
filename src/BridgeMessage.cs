/// <summary>
/// Mutable data holder that pairs a channel, a payload and a timestamp, all kept as strings.
/// </summary>
internal sealed class BridgeMessage
{
    public string Channel { get; set; }

    public string Payload { get; set; }

    public string Timestamp { get; set; }

    public BridgeMessage(string channel, string payload, string timestamp)
    {
        Channel = channel;
        Payload = payload;
        Timestamp = timestamp;
    }
}
