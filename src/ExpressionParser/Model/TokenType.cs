/*
 * Names token kinds as string constants, such as identifiers, operators, brackets, literals and
 * end of line. The class holds only constants, so members are read as TokenType.Id and so on
 * without creating an instance. Kinds are compared as strings, so their spelling must stay exact.
 */
namespace ExpressionParser.Model
{
    public class TokenType
    {
        public const string Whitespace = "WHITESPACE";

        public const string String = "STRING";

        public const string Number = "NUMBER";

        public const string Dot = "DOT";

        public const string Boolean = "BOOLEAN";

        public const string ArithmeticOperator = "ARITHOP";

        public const string ComparisionOperator = "COMPROP";

        public const string LogicalOperator = "LOGICOP";

        public const string UnaryOperator = "UNARYOP";

        public const string AssignmentOperator = "ASSIGNOP";

        public const string This = "THIS";

        public const string Id = "ID";

        public const string Function = "FUNCTION";

        public const string LeftBracket = "LBR";

        public const string RightBracket = "RBR";

        public const string NullValue = "NULLVALUE";

        public const string Null = "NULL";

        public const string EndOfLine = "EOL";

    }
}
