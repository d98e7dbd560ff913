/*
 * Compares the values of two child expression nodes at runtime, using dynamic values. Calculate
 * evaluates the left node, then the right, turns a null-like side into false when the other side
 * is a bool, and applies the operator only when both runtime types match. Validate passes the
 * check down to both children.
 */
using System;

namespace ExpressionParser.Model.ExpressionModels;

public class ExpComparisionOperation : ExpressionNode
{
    ExpressionNode left;
    ExpressionNode right;
    string op;

    public ExpComparisionOperation(ExpressionNode left, ExpressionNode right, string op)
    {
        this.left = left;
        this.right = right;
        this.op = op;
    }

    public override object Calculate()
    {
        try
        {
            dynamic n1 = left.Calculate();
            dynamic n2 = right.Calculate();

            // A null or "null" string facing a bool becomes false, so true == null gives false and
            // false == null gives true.
            if (n1 is bool && (n2 is null || (n2 is string && n2 == "null")))
            {
                n2 = false;
            }

            if (n2 is bool && (n1 is null || (n1 is string && n1 == "null")))
            {
                n1 = false;
            }

            dynamic t1 = n1?.GetType();
            dynamic t2 = n2?.GetType();

            switch (op)
            {
                case "==":
                    // Different runtime types end every case early: == gives false, != gives true
                    // and the ordering operators give false, so 1 == 1.0 is false.
                    if(t1 != t2)
                    {
                        return false;
                    }
                    return n1 == n2;
                case "!=":
                    if(t1 != t2)
                    {
                        return true;
                    }
                    return n1 != n2;
                case ">=":
                    if(t1 != t2)
                    {
                        return false;
                    }
                    return n1 >= n2;
                case "<=":
                    if(t1 != t2)
                    {
                        return false;
                    }
                    return n1 <= n2;
                case ">":
                    if(t1 != t2)
                    {
                        return false;
                    }
                    return n1 > n2;
                case "<":
                    if(t1 != t2)
                    {
                        return false;
                    }
                    return n1 < n2;
                default:
                    throw new Exception("Invalid comparision");
            }
        }
        catch (Exception e)
        {
            // Errors from the default case and from dynamic binding both land here, such as string
            // > string, which has no operator. They are rethrown with only the original message
            // kept.
            throw new Exception($"Error comparing expressions. error: {e.Message}");
        }
    }

    public override bool Validate()
    {
        // Only the children are checked here; the operator string is checked when Calculate runs.
        return left.Validate() && right.Validate();
    }
}
