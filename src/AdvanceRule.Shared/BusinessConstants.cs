/*
 * Shared constants: a regex accepting only ASCII letters and digits (empty string included) and
 * four schema type names.
 */
using System.Text.RegularExpressions;

namespace AdvanceRule.Shared
{
    public static class BusinessConstants
    {
        public static readonly Regex AttributeIdPattern = new(@"^[A-Za-z0-9]*$");
        public static readonly string[] AllowSchemaFields = ["string", "boolean", "integer", "number"];
    }
}
