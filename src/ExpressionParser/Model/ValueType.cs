/*
 * Value kinds are numbered from 1, so default 0 matches no member.
 */
using System;

namespace ExpressionParser.Model
{
    public enum ValueType
    {
        Boolean=1,
        Number=2,
        String=3,
        Null=4
    }
}
