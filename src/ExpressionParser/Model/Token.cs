/*
 * Holds one token as two strings: its kind and its value.
 */
namespace ExpressionParser.Model
{
    public class Token
    {
        public string TokenKind { get; set; }

        public string Value { get; set; }
    }
}
