namespace App;

/// <summary>
/// Default filter: accepts every incoming message. Used when no
/// <c>[read] input-path</c> is set.
/// </summary>
internal sealed class AcceptAllFilter : IMessageHandler
{
    /// <summary>
    /// Stateless; it never rejects a message.
    /// </summary>
    public bool Handle(BridgeMessage message)
    {
        return true;
    }
}
