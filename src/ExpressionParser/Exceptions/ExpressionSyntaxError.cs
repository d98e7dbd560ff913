/*
 * Defines an exception that carries only a message and passes it to Exception.
 */
using System;

namespace ExpressionParser.Exceptions
{
    public class ExpressionSyntaxError:Exception
    {
        public ExpressionSyntaxError(string msg):base(msg)
        { 
        
        }
    }
}
