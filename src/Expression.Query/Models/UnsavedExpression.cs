/*
 * Groups status and calculation expressions that have not been saved yet under one attribute id.
 */
using System.Collections.Generic;
using Expression.Core.Model;

namespace Expression.Query.Models
{
    public class UnsavedExpressions
    {
        public string AttributeId { get; set; }
        /// <summary>
        /// Neither list has an initializer, so both stay null until they are assigned.
        /// </summary>
        public List<string> StatusExpressions { get; set; }
        public List<AttributeCalculation> CalculationExpressions { get; set; }
    }
}
