/*
 * Token that carries a link id in addition to the client id.
 */
namespace Knock.Tools.Tokens
{
    public interface ILinkToken: IToken
    {
        int LinkId { get; }
    }
}
