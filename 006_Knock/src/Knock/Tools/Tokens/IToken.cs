/*
 * Base token contract, which carries only a client id.
 */
namespace Knock.Tools.Tokens
{
    public interface IToken
    {
        int ClientId { get; }
    }
}
