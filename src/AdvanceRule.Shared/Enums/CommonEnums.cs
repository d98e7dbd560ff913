/*
 * Defines a two-way sort direction and a pooling status whose Description attributes carry display
 * text.
 */
using System.ComponentModel;

namespace AdvanceRule.Shared.Enums;
public enum OrderType
{
    Ascending,
    Descending
}

public enum PoolingStatusEnum
{
    [Description("Pooled")]
    Pooled = 1,

    [Description("Not Pooled")]
    NotPooled = 2,

    [Description("Pooled for Information")]
    PooledForInformationOnly = 3
}
