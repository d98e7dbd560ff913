/*
 * Carries an expression string, two further string fields and a list of unsaved expression groups
 * sent with it.
 */
using System.Collections.Generic;
using Expression.Query.Models;

namespace Expression.Query
{
    /// <summary>
    ///     Class VerifyExpressionQuery.
    /// </summary>
    public class VerifyExpressionQuery
    {
        public string Expression { get; set; }
        public string InContextOf { get; set; }
        public string NetworkPartnerNumber { get; set; }
        
        /// <summary>
        /// Starts as an empty list rather than null, so callers can add to it or enumerate it
        /// without a null check unless it is reassigned.
        /// </summary>
        public List<UnsavedExpressions> UnsavedExpressions { get; set; } = new List<UnsavedExpressions>();
    }
}
