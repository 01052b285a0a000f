/*
 * Token kinds; Null takes the default value zero and MachineKeyToken is explicitly 2.
 */
namespace Knock.Tools.Tokens
{
    public enum TokenType
    {
        Null,
        MachineKeyToken = 2
    }
}
