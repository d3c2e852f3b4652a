namespace TorviVia.Providers
{
    /// <summary>
    /// An attachment of a Message.
    /// </summary>
    public class MessageAttachment
    {
    }
}
