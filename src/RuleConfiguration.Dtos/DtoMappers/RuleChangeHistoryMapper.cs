/*
 * Builds a timeline of value-calculation snapshots from change-log entries, newest first. Each
 * entry's new and old calculations are projected to UpdatedRule, then the entries are sorted by
 * CreateDate descending. Every entry contributes its new rules. The oldest entry's old rules are
 * appended last, so the state before the first logged change also appears.
 */
using AdvanceRule.Entities.Rule;
using RuleConfiguration.Dtos.DtoModels;

namespace RuleConfiguration.Dtos.DtoMappers;

public static class RuleChangeHistoryMapper
{
    public static List<RuleChangeWithTimeDto> MapToRuleChangeWithTimeDto(this List<RuleChangelog> ruleChangelogList)
    {
        var ruleHistory = ruleChangelogList
            .Select(ruleChangelog =>
            {
                // NewValue, OldValue and their ValueCalculations must be non-null; only value
                // calculations are read here, not status calculations.
                var newRules = (ruleChangelog.NewValue.ValueCalculations)
                    .Select(calc =>
                        new UpdatedRule
                        {
                            IfTrueExpression = calc.TrueExpression,
                            IfFalseExpression = calc.FalseExpression,
                            ConditionExpression = calc.ConditionExpression,
                            IsEnabled = calc.IsEnabledForNwp,
                            IsGlobal = calc.IsGlobal,
                        })
                    .ToList();

                var oldRules = (ruleChangelog.OldValue.ValueCalculations)
                    .Select(calc =>
                        new UpdatedRule
                        {
                            IfTrueExpression = calc.TrueExpression,
                            IfFalseExpression = calc.FalseExpression,
                            ConditionExpression = calc.ConditionExpression,
                            IsEnabled = calc.IsEnabledForNwp,
                            IsGlobal = calc.IsGlobal,
                        })
                    .ToList();

                return new { New = newRules, Old = oldRules, UpdateTime = ruleChangelog.CreateDate };
            })
            .OrderByDescending(val => val.UpdateTime)
            .ToList();

        // After the descending sort, the last item is the oldest change. For entries at 10:00 and
        // 12:00 the result is 12:00 new, 10:00 new, then 10:00 old. An empty input gives null here
        // and an empty list back.
        var lastRuleHistory = ruleHistory.LastOrDefault();
        var allRules = ruleHistory.Select(val => new RuleChangeWithTimeDto
                                      {
                                          Rules = val.New,
                                          UpdateTime = val.UpdateTime
                                      })
                                  .ToList();
        
        // The appended pre-change snapshot reuses the oldest change's time, because no earlier
        // timestamp exists. It is skipped when that old list is empty.
        if(lastRuleHistory?.Old is not null && lastRuleHistory.Old.Count>0)
            allRules.Add(new RuleChangeWithTimeDto
            {
                Rules = lastRuleHistory.Old,
                UpdateTime=lastRuleHistory.UpdateTime
            });

        return allRules;
    }
}
