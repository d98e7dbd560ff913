/*
 * Turns an old and a new snapshot of rule configurations into changelog entries and writes them in
 * one bulk write. Both public handlers run the same deferred LINQ pipeline: gather the distinct
 * ItemIds from both lists, pair the old and new rule for each id, and build a RuleChangelog. Each
 * entry is kept only if the rule was added, removed or its formulas differ, and is wrapped as an
 * InsertOneModel. Plain rules are compared on their three expressions; organization rules also
 * compare two flags and record NetworkPartnerNr. Nothing runs until the sequence is enumerated,
 * and each enumeration creates fresh Guids and timestamps.
 */
using AdvanceRule.Core.Contracts;
using AdvanceRule.Entities.Rule;
using MongoDB.Driver;
using RuleConfiguration.Shared;

namespace RuleConfiguration.Core.Services
{
    public class RuleConfigurationChangelogService
    {
        /// <summary>
        /// The only state; both handlers write through it and keep nothing between calls.
        /// </summary>
        private readonly IAdvanceRuleMongoRepository _repository;

        public RuleConfigurationChangelogService(IAdvanceRuleMongoRepository repository)
        {
            _repository = repository;
        }

        public async Task HandleRuleUpdate(IReadOnlyList<AdvanceRule.Entities.Rule.RuleConfiguration> oldRules, IReadOnlyList<AdvanceRule.Entities.Rule.RuleConfiguration> newRules)
        {
            // Concat then Distinct yields each id once, old ids first. For old [A,B] and new [B,C]
            // the ids are A, B, C: A was removed, C was added, and B is compared.
            var changelogs = oldRules.Select(x => x.ItemId).Concat(newRules.Select(x => x.ItemId))
                .Distinct()
                .Select(itemId =>
                {
                    // FirstOrDefault means that if an id appears twice in one list, only its first
                    // occurrence is used.
                    var oldRule = oldRules.FirstOrDefault(x => x.ItemId == itemId);
                    var newRule = newRules.FirstOrDefault(x => x.ItemId == itemId);
                    
                    return new { itemId, oldRule, newRule };
                })
                .Where(x => x.oldRule != null || x.newRule != null)
                .Select(item =>
                {
                    // A new Guid per entry makes every changelog a separate document. AttributeId
                    // comes from the old rule when there is one, else from the new rule.
                    var log = new RuleChangelog
                    {
                        ItemId = Guid.NewGuid().ToString(),
                        CreateDate = DateTime.UtcNow,
                        AttributeId = item.oldRule?.AttributeId ?? item.newRule?.AttributeId,
                        RuleItemId = item.itemId,
                        OldValue = item.oldRule.ToObritecNwpAttribute(),
                        NewValue = item.newRule.ToObritecNwpAttribute()
                    };

                    // With both sides present, the entry is kept only if the formulas differ. With
                    // one side missing, the rule was added or removed, so it always counts as
                    // changed.
                    if (item.oldRule != null && item.newRule != null)
                    {
                        // Both ValueCalculations lists must be non-null, since the comparison
                        // reads their Count.
                        var isChanged = !AreFormulasEqual(item.oldRule.ValueCalculations, item.newRule.ValueCalculations);

                        return (changeLog: log, isChanged: isChanged);
                    }
                    
                    return (changeLog: log, isChanged: true);
                })
                .Where(x => x.isChanged)
                .Select(x => new InsertOneModel<RuleChangelog>(x.changeLog));
            
            // All kept entries go to the repository as one sequence of insert models.
            await _repository.BulkWriteAsync(changelogs);
        }

        /// <summary>
        /// Compares position by position with ordinal, case-sensitive matching, so order matters:
        /// [f1,f2] against [f2,f1] is unequal even though the sets match. The loop does not stop at
        /// the first mismatch.
        /// </summary>
        private static bool AreFormulasEqual(List<RuleFormula> firstList, List<RuleFormula> secondList)
        {
            // Lists of different lengths are unequal without any element being inspected.
            var isEqual = firstList.Count == secondList.Count;
            
            if (isEqual)
            {
                for (var i = 0; i < firstList.Count; i++)
                {
                    var first = firstList[i];
                    var second = secondList[i];

                    var conditionEqual = string.Equals(
                        first.ConditionExpression, 
                        second.ConditionExpression, 
                        StringComparison.Ordinal);
                    
                    var trueExprEqual = string.Equals(
                        first.TrueExpression, 
                        second.TrueExpression, 
                        StringComparison.Ordinal);
                    
                    var falseExprEqual = string.Equals(
                        first.FalseExpression, 
                        second.FalseExpression, 
                        StringComparison.Ordinal);
                    
                    if (!conditionEqual || !trueExprEqual || !falseExprEqual)
                    {
                        isEqual = false;
                    }
                }
            }
            
            return isEqual;
        }
        
        /// <summary>
        /// Same positional comparison as AreFormulasEqual, but a formula also differs when
        /// IsEnabledForNwp or IsGlobal differs. Toggling only a flag therefore still produces a
        /// changelog entry.
        /// </summary>
        private static bool AreFormulasEqualForOrganization(List<RuleFormula> firstList, List<RuleFormula> secondList)
        {
            var isEqual = firstList.Count == secondList.Count;
            
            if (isEqual)
            {
                for (var i = 0; i < firstList.Count; i++)
                {
                    var first = firstList[i];
                    var second = secondList[i];

                    var conditionEqual = string.Equals(
                        first.ConditionExpression, 
                        second.ConditionExpression, 
                        StringComparison.Ordinal);
                    
                    var trueExprEqual = string.Equals(
                        first.TrueExpression, 
                        second.TrueExpression, 
                        StringComparison.Ordinal);
                    
                    var falseExprEqual = string.Equals(
                        first.FalseExpression, 
                        second.FalseExpression, 
                        StringComparison.Ordinal);
                    
                    // Check IsEnabledForNwp and IsGlobal
                    var isEnabledEqual = first.IsEnabledForNwp == second.IsEnabledForNwp;
                    var isGlobalEqual = first.IsGlobal == second.IsGlobal;
                    
                    if (!conditionEqual || !trueExprEqual || !falseExprEqual || !isEnabledEqual || !isGlobalEqual)
                    {
                        isEqual = false;
                    }
                }
            }
            
            return isEqual;
        }

        /// <summary>
        /// Follows the same pairing and filtering as HandleRuleUpdate but uses the flag-aware
        /// comparison.
        /// </summary>
        public async Task HandleOrganizationRuleUpdate(IReadOnlyList<OrganizationRuleConfiguration> oldRules, IReadOnlyList<OrganizationRuleConfiguration> newRules)
        {
            var changelogs = oldRules.Select(x => x.ItemId).Concat(newRules.Select(x => x.ItemId))
                .Distinct()
                .Select(itemId =>
                {
                    var oldRule = oldRules.FirstOrDefault(x => x.ItemId == itemId);
                    var newRule = newRules.FirstOrDefault(x => x.ItemId == itemId);

                    return new {itemId, oldRule, newRule};
                })
                .Where(x => x.oldRule != null || x.newRule != null)
                .Select(item =>
                {
                    // Unlike HandleRuleUpdate, whole rule objects are stored as old and new
                    // values, and NetworkPartnerNr is taken from the old rule when present.
                    var log = new RuleChangelog
                    {
                        ItemId = Guid.NewGuid().ToString(),
                        CreateDate = DateTime.UtcNow,
                        AttributeId = item.oldRule?.AttributeId ?? item.newRule?.AttributeId,
                        NetworkPartnerNr = item.oldRule?.NetworkPartnerNr ?? item.newRule?.NetworkPartnerNr,
                        RuleItemId = item.itemId,
                        OldValue = item.oldRule,
                        NewValue = item.newRule
                    };
                    
                    if (item.oldRule != null && item.newRule != null)
                    {
                        // With both sides present, a change to formulas or flags marks the entry
                        // as changed.
                        var isChanged = !AreFormulasEqualForOrganization(item.oldRule.ValueCalculations, item.newRule.ValueCalculations);

                        return (changeLog: log, isChanged: isChanged);
                    }
                    
                    return (changeLog: log, isChanged: true);
                })
                .Where(x => x.isChanged)
                .Select(x => new InsertOneModel<RuleChangelog>(x.changeLog));
            
            // Runs the deferred pipeline by handing its sequence to the single bulk write.
            await _repository.BulkWriteAsync(changelogs);
        }
    }
}
