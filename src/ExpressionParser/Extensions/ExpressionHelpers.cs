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
                    dynamic bool_val = Convert.ToBoolean(val.Value);
                    return bool_val;
                   
                  
                case Model.ValueType.String:
                    dynamic str_val=val.Value.ToString();
                    return str_val; 


                case Model.ValueType.Number:
                    dynamic num_val=Convert.ToDouble(val.Value);
                    return num_val;

                case Model.ValueType.Null:
                    return null;


                default:
                    break;
            }
            return null;
       }
    }
}
