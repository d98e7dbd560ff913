/*
 * Logical negation node. It evaluates its child and returns the inverse as a bool, and treats null
 * or the string "null" as false, so negating either gives true.
 */
using ExpressionParser.Extensions;
using System;

namespace ExpressionParser.Model.ExpressionModels
{
    public class ExpUnary:ExpressionNode
    {
        
        ExpressionNode _exp;
        public ExpUnary(ExpressionNode exp) 
        { 
            _exp = exp;
        }
        public override object Calculate()
        {
            try {
                var val=_exp.Calculate();
                var isNull=val == null;
                dynamic result=val;
                if (isNull || (val is string && result=="null")) return true;
                // Any failure in evaluating or converting is replaced by a generic Exception with
                // a fixed message.
                return !Convert.ToBoolean(result);

            
            }
            catch(Exception)
            {
                throw new Exception("Can't use ! with values that are not boolean like");
            }


        }

        public override bool Validate()
        {
            return _exp.Validate();
        }
    }
}
