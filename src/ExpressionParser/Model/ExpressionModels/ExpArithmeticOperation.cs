/*
 * Evaluates a binary arithmetic node. Both child nodes are calculated first, and a null result or
 * the text "null" becomes 0. Each side is then converted to double using invariant culture, and
 * the operator symbol picks +, -, * or /, returning a double.
 */
using System;
using System.Globalization;

namespace ExpressionParser.Model.ExpressionModels
{
    public class ExpArithmeticOperation : ExpressionNode
    {
        private ExpressionNode Left;
        private ExpressionNode Right;
        private string Operator;
        public ExpArithmeticOperation(ExpressionNode left, ExpressionNode right, string op)
        {
            Left = left;
            Right = right;
            Operator = op;
        }
        public override object Calculate()
        {
            dynamic lvalue = Left.Calculate();
            dynamic rvalue = Right.Calculate();
         

            // A null result or the text "null" counts as zero, so "null" + 5 gives 5 instead of
            // failing the conversion.
            if(lvalue == null || lvalue is string && lvalue == "null")
            {
                lvalue = 0;
            }
            if(rvalue == null || rvalue is string && rvalue == "null")
            {
                rvalue = 0;
            }
            double lvalueDouble;
            try
            {
                // Invariant culture makes "2.5" parse as two and a half on any locale; a failure
                // is rethrown naming the value.
                lvalueDouble = Convert.ToDouble(lvalue, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                throw new Exception(string.Format("Cannot convert {0} to double", lvalue));
            }
            double rvalueDouble;
            try
            {
                rvalueDouble = Convert.ToDouble(rvalue, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                throw new Exception(string.Format("Cannot convert {0} to double", rvalue));
            }
            // Checked before the switch because double division by zero would otherwise yield
            // Infinity or NaN instead of an error.
            if (rvalueDouble == 0 && Operator == "/")
            {
                throw new Exception("Cannot divide by zero");
            }
            switch (Operator)
            {
                case "+":
                    return lvalueDouble + rvalueDouble;
                case "-":
                    return lvalueDouble - rvalueDouble;
                case "*":
                    return lvalueDouble * rvalueDouble;
                case "/":
                    return lvalueDouble / rvalueDouble;
                default:
                    throw new Exception("Invalid arithmetic operation");
            }
        }

        /// <summary>
        /// Only the children are validated; an unknown operator passes here and surfaces only in
        /// Calculate's default case.
        /// </summary>
        public override bool Validate()
        {
            return Left.Validate() && Right.Validate();
        }
    }
}
