/*
 * Declares reserved keyword strings, each equal to its own constant name through nameof, and
 * exposes them as a list found by reflection, so adding another public const string adds it to
 * that list with no other change.
 */
using System.Reflection;

namespace AdvanceRule.Shared
{
    public static class ReservedKeywords
    {
        #region Field
        /// <summary>
        /// nameof makes each value identical to its identifier, e.g. RenewalDateDay holds
        /// "RenewalDateDay", so renaming a constant also changes the stored value.
        /// </summary>
        public const string RenewalDateDay = nameof(RenewalDateDay);
        public const string RenewalDateMonth = nameof(RenewalDateMonth);
        public const string PremiumPaymentFreq = nameof(PremiumPaymentFreq);
        public const string InsurersQuota = nameof(InsurersQuota);
        public const string CurrencyCode = nameof(CurrencyCode);
        public const string EndowmentBenefit = nameof(EndowmentBenefit);
        public const string LumpSumDeath = nameof(LumpSumDeath);
        public const string ADDCapitalBenefit = nameof(ADDCapitalBenefit);
        public const string LumpSumDisabilityBenefit = nameof(LumpSumDisabilityBenefit);
        public const string OldAgePensionBenefit = nameof(OldAgePensionBenefit);
        public const string WidowersPensionBenefit = nameof(WidowersPensionBenefit);
        public const string OrphansPensionBenefit = nameof(OrphansPensionBenefit);
        public const string DisabilityPensionBenefit = nameof(DisabilityPensionBenefit);
        public const string PremiumWaiverBenefit = nameof(PremiumWaiverBenefit);
        public const string MedicalBenefit = nameof(MedicalBenefit);
        public const string ShortTermDisabilityBenefit = nameof(ShortTermDisabilityBenefit);
        public const string CriticalIllnessBenefit = nameof(CriticalIllnessBenefit);
        public const string AssistanceBenefit = nameof(AssistanceBenefit);
        public const string WorldTravellerBenefit = nameof(WorldTravellerBenefit);
        public const string NotYetDefined = nameof(NotYetDefined);
        public const string InsuredLives = nameof(InsuredLives);
        public const string SinglePremium = nameof(SinglePremium);
        public const string AnnualPremium = nameof(AnnualPremium);
        public const string PooledInArrears = nameof(PooledInArrears);
        public const string TerminationDate = nameof(TerminationDate);
        public const string BrokerName = nameof(BrokerName);
        #endregion

        /// <summary>
        /// Each read builds a new list by reflection: public static fields that are literal
        /// constants, not readonly and of type string, read through GetRawConstantValue. A static
        /// readonly string field or a non-string constant is skipped. Callers that check many names
        /// can keep one result instead of reading the property repeatedly.
        /// </summary>
        public static IReadOnlyList<string> ReservedKeywordsList =>
            typeof(ReservedKeywords)
                .GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(fi => fi.IsLiteral && !fi.IsInitOnly && fi.FieldType == typeof(string))
                .Select(fi => (string)fi.GetRawConstantValue()!)
                .ToList();
    }
}
