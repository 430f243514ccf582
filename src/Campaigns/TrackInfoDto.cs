/*
 * Carries one customer's campaign progress record: identity and timestamps, stage state, linked
 * receipt ids, and count, amount, average and cashback totals for objects and reward objects.
 */
using System;
using System.Collections.Generic;

namespace PublisherBackend.CampaignRetrievement.Campaigns;

public class TrackInfoDto
{
    public Guid Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string CustomerId { get; set; }    
    public string CampaignCode { get; set; }  
    public bool IsActive { get; set; }        
    public int Stage { get; set; }            
    public decimal RemainToNextStage { get; set; }
    public bool IsStageCompleted { get; set; }
    public int ReceiptsCount { get; set; }
    /// <summary>
    /// Starts as an empty array instead of null when no receipts are assigned.
    /// </summary>
    public IReadOnlyCollection<Guid> ReceiptIds { get; set; } = Array.Empty<Guid>();
    /// <summary>
    /// Counts are float, so they may hold fractional values, while amounts are whole long numbers.
    /// </summary>
    public float TotalObjectsCount { get; set; }
    public long TotalObjectsAmount { get; set; }
    public decimal AverageObjectsAmount { get; set; }
    public long TotalObjectsLimitedAmount { get; set; }
    public float RewardObjectsCount { get; set; }
    public long RewardObjectsAmount { get; set; }
    public decimal AverageRewardObjectsAmount { get; set; }
    public long RewardObjectsLimitedAmount { get; set; }
    public long TotalCashback { get; set; }
}
