/*
 * Builds, parses and validates IToken values as strings for one TokenType, and protects or
 * unprotects raw strings with an optional encoding.
 */
using System.Text;

namespace Knock.Tools.Tokens
{
    public interface ITokenMechansim
    {
        TokenType TokenType { get; }

        string BuildToken(IToken input);

        IToken GetToken(string token);

        bool IsValid(IToken input);

        string Protect(string data, Encoding encoding = null);

        string Unprotect(string data, Encoding encoding = null);
    }
}
