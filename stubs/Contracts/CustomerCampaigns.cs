// Stand-in for the maker's Core.CustomerCampaigns.Contracts: the customer-campaigns service's
// requests and the permissions it keeps for a customer.
using Core.Contracts;
using MediatR;

namespace Core.CustomerCampaigns.Contracts
{
    public enum CustomerCampaignPermission
    {
        Granted = 1,
        Permitted = Granted,
        Allowed = Granted,
        Accepted = Granted,
        Denied = 2,
        Withdrew = Denied,
    }

    public enum PermissionType
    {
        Automatic,
        UTM,
    }

    public sealed class CustomerCampaign
    {
        public Guid Id { get; set; }
        public string CampaignCode { get; set; } = null!;
        public Guid? CampaignMechanicsId { get; set; }
        public CustomerCampaignPermission Permission { get; set; }
        public PermissionType PermissionType { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public DateTimeOffset StartedAt { get; set; }
    }
}

namespace Core.CustomerCampaigns.Contracts.GetPage
{
    public sealed class Query : IRequest<PageableReadOnlyCollection<CustomerCampaign>>, IPageableRequest
    {
        public Guid PublisherId { get; set; }
        public string CustomerId { get; set; } = null!;
        public List<string>? CampaignCodes { get; set; }
        public DateTimeOffset? StartedAtTo { get; set; }
        public uint Page { get; set; }
        public uint PageCount { get; set; }

        uint IPageableRequest.MinPageCount => 1;
        uint IPageableRequest.MaxPageCount => 10000;
        uint IPageableRequest.DefaultPageCount => 10000;
    }
}

namespace Core.CustomerCampaigns.Contracts.CreateRangeForCustomer
{
    public sealed record CampaignPermission(
        string CampaignCode,
        CustomerCampaignPermission Permission,
        string? CampaignMechanicsCode,
        DateTime? StartedAt,
        PermissionType PermissionType);

    public sealed record Command(Guid PublisherId, string CustomerId, List<CampaignPermission> Permissions) : IRequest;
}

namespace Core.CustomerManagement.Contracts.Tag.Management
{
    public static class CustomerTag
    {
        public sealed record GetQuery(Guid PublisherId, string CustomerId) : IRequest<GetResponse>;

        public sealed record GetResponse(IReadOnlyCollection<CustomerTagItem> Tags);

        public sealed record CustomerTagItem(TagInfo Tag);

        public sealed record TagInfo(Guid Id);
    }
}
