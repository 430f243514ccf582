namespace PublisherBackend.CampaignRetrievement.Campaigns;

/// <summary>
/// Запрос кампании по коду
/// </summary>
/// <param name="Code">Код кампании</param>
/// <param name="CustomerId">Идентификатор клиента</param>
public sealed record GetCampaignByCodeRequest(
    string Code,
    string CustomerId);
