namespace ExpressionParser.Model
{
    public class IToken
    {
        public string TokenKind { get; set; }

        public string value { get; set; }
    }
}
