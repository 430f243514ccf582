using System;

namespace PublisherBackend.CampaignRetrievement.Campaigns;

/// <summary>
/// Запрос кампании по идентификатору
/// </summary>
/// <param name="Id">Идентификатор кампании</param>
/// <param name="CustomerId">Идентификатор клиента</param>
public sealed record GetCampaignByIdRequest(
    Guid Id,
    string CustomerId);
