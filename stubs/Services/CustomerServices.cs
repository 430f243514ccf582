// Stand-ins for the customer-campaigns service (permissions: GetPage, CreateRangeForCustomer) and
// the customer tags service, working on the data in StandInStore.
using Core.Contracts;
using Core.CustomerCampaigns.Contracts;
using Core.CustomerManagement.Contracts.Tag.Management;
using MediatR;
using GetPage = Core.CustomerCampaigns.Contracts.GetPage;
using CreateRangeForCustomer = Core.CustomerCampaigns.Contracts.CreateRangeForCustomer;

namespace Stubs.Services;

public sealed class CustomerCampaignsService(StandInStore store) :
    IRequestHandler<GetPage.Query, PageableReadOnlyCollection<CustomerCampaign>>,
    IRequestHandler<CreateRangeForCustomer.Command>
{
    public Task<PageableReadOnlyCollection<CustomerCampaign>> Handle(GetPage.Query request, CancellationToken ct)
    {
        var (page, pageCount) = request.GetNormalizedValues();
        lock (store)
        {
            var items = store.CustomerCampaigns
                .Where(x => x.PublisherId == request.PublisherId && x.CustomerId == request.CustomerId)
                .Select(x => x.Item)
                .Where(x => request.CampaignCodes is null || request.CampaignCodes.Contains(x.CampaignCode))
                .Where(x => request.StartedAtTo is null || x.StartedAt <= request.StartedAtTo)
                .ToArray();
            return Task.FromResult(new PageableReadOnlyCollection<CustomerCampaign>(
                items.Length, items.Skip((int)(page * pageCount)).Take((int)pageCount)));
        }
    }

    public Task Handle(CreateRangeForCustomer.Command request, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        lock (store)
        {
            store.CustomerCampaigns.AddRange(request.Permissions.Select(x => new Owned<CustomerCampaign>(
                request.PublisherId, request.CustomerId, new CustomerCampaign
                {
                    Id = Guid.NewGuid(),
                    CampaignCode = x.CampaignCode,
                    Permission = x.Permission,
                    PermissionType = x.PermissionType,
                    CreatedAt = now,
                    StartedAt = x.StartedAt ?? now,
                })));
        }

        return Task.CompletedTask;
    }
}

public sealed class CustomerTagsService(StandInStore store) : IRequestHandler<CustomerTag.GetQuery, CustomerTag.GetResponse>
{
    public Task<CustomerTag.GetResponse> Handle(CustomerTag.GetQuery request, CancellationToken ct)
    {
        lock (store)
        {
            return Task.FromResult(new CustomerTag.GetResponse(store.CustomerTags
                .Where(x => x.PublisherId == request.PublisherId && x.CustomerId == request.CustomerId)
                .Select(x => new CustomerTag.CustomerTagItem(new CustomerTag.TagInfo(x.Item)))
                .ToArray()));
        }
    }
}
