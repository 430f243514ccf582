/*
 * Turns a stored campaign entity into a flat model and rebuilds its mechanics into DTOs with
 * computed limits. The mapping constructor deserializes the JSON-held fields (markup tags, images,
 * localized images, mechanics) through injected converters. For a group campaign, mechanics are
 * gathered from its child items and their caps are replaced by the group's own limits. Customer
 * tag links are split into allowed and disallowed id collections. The parameterless constructor
 * sets no values itself and leaves properties to their initializers and to object initializers.
 */
using System.Text.Json.Serialization;
using Core.Extensions;
using Core.Serialization;
using Newtonsoft.Json.Linq;
using PublisherBackend.Platform.Contracts.Campaign;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CampaignRetrievement.Campaigns.NewCampaignRetriever;

using Campaign = PublisherBackend.Storage.Models.Campaign;

public sealed record CampaignModel
{
    public CampaignModel()
    {
    }

    public CampaignModel(
        Campaign campaign,
        IJsonObjectConverter<JObject> markupTagsConverter,
        IJsonObjectConverter<Dictionary<string, CampaignImage>> imagesDictionaryConverter,
        //перед использованием проверять Images на null
        IJsonObjectConverter<Dictionary<string, Dictionary<string, CampaignImage>>> imagesForLocalizationDictionaryConverter,
        //перед использованием проверять ImagesForLocalization на null
        IJsonObjectConverter<IReadOnlyCollection<MechanicsDefinition>> mechanicConverter)
    {
        // A null mechanics column yields an empty list. This result is only used when the campaign
        // is not a group.
        var mechanicDefinition = campaign.Mechanics is null
            ? new List<MechanicsDefinition>()
            : mechanicConverter.Deserialize(campaign.Mechanics);

        List<MechanicsDefinitionDto> mechanicDefinitions = new List<MechanicsDefinitionDto>();

        // For a group, the group's own mechanics are ignored. Every child item with non-null
        // mechanics JSON is deserialized and the results are concatenated, so definitions repeated
        // across items are all kept. Null CampaignItems gives an empty list.
        var aggregatedMechanicsDefinition = campaign.ObjectType == CampaignObjectType.Group
            ? campaign.CampaignItems?
                .Where(x => x.CampaignItem.Mechanics is not null)
                .SelectMany(x => mechanicConverter.Deserialize(x.CampaignItem.Mechanics!)).ToList() ?? []
            : mechanicDefinition;
        foreach (var mechanicDef in aggregatedMechanicsDefinition)
        {
            // With no track count constraint, the DTO gets a null track limit.
            var maxTrackCount =
                mechanicDef.Constraints?.MaxTracksCount is null
                        ? null
                        : new MaxTracksCount(mechanicDef.Constraints.MaxTracksCount.Value);

            // The cashback cap is the per-track reward times the track count, for example 5 tracks
            // at 100 each give 500. If either value is null, the cap is null.
            var maxReward = (mechanicDef.Constraints?.MaxTracksCount is not  null
                             &&
                             mechanicDef.Constraints.MaxTrackReward is not null)
                ? new MaxCashbackReward(mechanicDef.Constraints.MaxTracksCount.Value * mechanicDef.Constraints.MaxTrackReward.Value)
                : null;


            // For a non-empty group, the per-mechanic values above are overwritten by the group's
            // participation limit and MaxReward. Every mechanic then gets the same caps, including
            // null ones.
            if (campaign.ObjectType == CampaignObjectType.Group &&
                campaign.CampaignItems.NotEmpty())
            {
                maxTrackCount = campaign.MaxNumberOfParticipations is null
                    ? null
                    : new MaxTracksCount(campaign.MaxNumberOfParticipations.Value);

                maxReward = campaign.MaxReward is null
                    ? null
                    : new MaxCashbackReward(campaign.MaxReward.Value);
            }

            // The original constraints are passed along together with the computed track and
            // reward limits.
            mechanicDefinitions.Add(new MechanicsDefinitionDto(
                mechanicDef.Id,
                mechanicDef.Code,
                mechanicDef.IsDefault,
                mechanicDef.Type,
                mechanicDef.StageGoalType,
                mechanicDef.StageRewardType,
                mechanicDef.RewardRoundingStrategy,
                mechanicDef.Stages,
                new MechanicsDefinitionConstraintsDto(
                    mechanicDef.Constraints,
                    maxTrackCount,
                    maxReward),
                mechanicDef.RewardableCampaignProductCodes,
                mechanicDef.AdditionalConditions));
        }


        Id = campaign.Id;
        Code = campaign.Code;
        Currency = campaign.Currency;
        Description = campaign.Description;
        Name = campaign.Name;
        // Null tag and validator collections become empty arrays.
        Tags = campaign.Tags ?? [];
        AdditionalValidators = campaign.AdditionalValidators ?? [];
        FinishedAt = campaign.FinishedAt;
        ObjectType = campaign.ObjectType;
        ProductsDescription = campaign.ProductsDescription;
        ProductsTitle = campaign.ProductsTitle;
        SortOrder = campaign.SortOrder;
        StartedAt = campaign.StartedAt;
        AcceptGroupId = campaign.AcceptGroupId;
        IsAvailableForAll = campaign.IsAvailableForAll;
        // Each converter is only called on a non-null source, and a null source leaves the
        // property null.
        MarkupTags = campaign.MarkupTags == null ? null : markupTagsConverter.Deserialize(campaign.MarkupTags);
        Images = campaign.Images == null ? null : imagesDictionaryConverter.Deserialize(campaign.Images);
        ImagesForLocalization = campaign.ImagesForLocalization == null
            ? null
            : imagesForLocalizationDictionaryConverter.Deserialize(campaign.ImagesForLocalization);
        // Mechanics keep the order in which they were deserialized.
        Mechanics = mechanicDefinitions;
        PublisherId = campaign.PublisherId;
        // Null, rather than empty, for non-group campaigns and for groups with no items.
        CampaignGroupItemIds = campaign.ObjectType == CampaignObjectType.Group && campaign.CampaignItems.NotEmpty()
            ? campaign.CampaignItems.Select(x => x.CampaignItem.Id).ToList()
            : null;

        // Copied from the campaign for every object type, even though for groups the same value
        // was also applied to each mechanic.
        MaxCashbackReward = campaign.MaxReward;
        
        // The link Type is matched by exact, case-sensitive string. Links with any other Type go
        // into neither collection.
        AllowedCustomerTags = campaign.CampaignCustomerTags.NotEmpty()
            ? campaign.CampaignCustomerTags
            .Where(x => x.Type == "Allowed")
            .Select(x => x.TagId).ToArray()
            : [];
        DisallowedCustomerTags = campaign.CampaignCustomerTags.NotEmpty()
            ? campaign.CampaignCustomerTags
            .Where(x => x.Type == "Disallowed")
            .Select(x => x.TagId).ToArray()
            : [];

        HideIfPromoExhausted = campaign.HideIfPromoExhausted;
    }
    
    public Guid Id{get; init;}
    
    public string Code{get; init;}
    
    public bool? IsAvailableForAll{get; init;}
    public string Name{get; init;}
    public string? ProductsTitle { get; init; }
    public string? ProductsDescription { get; init; }
    public string Description{get; init;}
    public uint SortOrder{get; init;}
    public CampaignObjectType ObjectType{get; init;}
    public DateTime? StartedAt{get; init;}
    public DateTime? FinishedAt{get; init;}
    public JObject? MarkupTags{get; init;}
    public string Currency{get; init;}
    public Guid? AcceptGroupId{get; init;}
    public Dictionary<string, CampaignImage>? Images{get; init;}
    public Dictionary<string, Dictionary<string, CampaignImage>>? ImagesForLocalization{get; init;}
    public IReadOnlyCollection<MechanicsDefinitionDto> Mechanics {get; init;}
    public string[] Tags { get; init; } = [];
    public IReadOnlyCollection<AdditionalCampaignValidator> AdditionalValidators { get; init; }
    public ICollection<Guid> AllowedCustomerTags { get; set; }
    public ICollection<Guid> DisallowedCustomerTags { get; set; }
    /// <summary>
    /// The false default only applies on the parameterless path, because the mapping constructor
    /// copies the campaign's value, which may be null.
    /// </summary>
    public bool? HideIfPromoExhausted { get; set; } = false;
    
    /// <summary>
    /// Left out of System.Text.Json output and not set by the mapping constructor.
    /// </summary>
    [JsonIgnore]
    public bool? IsCampaignExhausted { get; set; }
    /// <summary>
    /// Weight and IsTrackActive are not set by the mapping constructor and stay at their defaults
    /// unless an object initializer sets them.
    /// </summary>
    public int Weight { get; init; }
    public bool IsTrackActive { get; init; }
    
    public Guid PublisherId { get; init; }
    
    public List<Guid>? CampaignGroupItemIds { get; set; }
    public int? MaxCashbackReward { get; set; }
}
