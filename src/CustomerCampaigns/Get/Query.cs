/*
 * MediatR request that carries the publisher, customer, current time, campaigns and customer
 * campaign permissions, and returns a CustomerModel.
 */
using MediatR;
using PublisherBackend.CampaignRetrievement.Campaigns;
using PublisherBackend.CampaignRetrievement.Campaigns.Models;
using Core.CustomerCampaigns.Contracts;

namespace PublisherBackend.CampaignRetrievement.CustomerCampaigns.Get;

public sealed record Query(
    Guid PublisherId,
    string CustomerId,
    DateTime Now,
    List<CampaignInfo> Campaigns,
    List<CustomerCampaign> CustomerCampaignPermissions
) : IRequest<CustomerModel>;
