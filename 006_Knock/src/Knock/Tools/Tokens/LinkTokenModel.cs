namespace Knock.Tools.Tokens
{
    /// <summary>
    /// A link token's data: the client and the link it gives access to.
    /// </summary>
    public class LinkTokenModel : ILinkToken
    {
        public int ClientId { get; set; }
        public int LinkId { get; set; }
    }
}
