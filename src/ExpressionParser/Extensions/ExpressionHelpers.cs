/*
 * Converts a ValueWithType to a CLR object chosen by its Type tag. Boolean becomes bool, Number
 * becomes double and String becomes the result of ToString. A null Value, the Null tag or any
 * other tag gives null.
 */
using System;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using ExpressionParser.Model;
using static System.Linq.Enumerable;
using static System.Text.Json.JsonSerializer;
using static System.Convert;
namespace ExpressionParser.Extensions
{
    public static class ExpressionHelpers
    {
        public static object GetValue(this ValueWithType val) {
            if (val.Value == null) return null;
            switch (val.Type)
            {
                case Model.ValueType.Boolean:
                    // Convert.ToBoolean throws FormatException for strings other than true or
                    // false, such as "yes".
                    return Convert.ToBoolean(val.Value);
                   
                  
                case Model.ValueType.String:
                    return val.Value.ToString();


                case Model.ValueType.Number:
                    return Convert.ToDouble(val.Value);

                case Model.ValueType.Null:
                    return null;


                default:
                    break;
            }
            return null;
       }
    }
}
