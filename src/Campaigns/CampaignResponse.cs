/*
 * Carries one campaign's data as a settable object: identity, period, texts, mechanics, track
 * totals, acceptance state, images, card types, artifacts and validators.
 */
using Newtonsoft.Json.Linq;
using PublisherBackend.Platform.Contracts.Campaign;
using System;
using System.Collections.Generic;

namespace PublisherBackend.CampaignRetrievement.Campaigns;

public class CampaignResponse
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string Code { get; set; }
    public CampaignObjectType ObjectType { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// Holds free-form JSON as a Newtonsoft JObject rather than a typed model.
    /// </summary>
    public JObject MarkupTags { get; set; }
    public string ProductsDescription { get; set; }
    public string ProductsTitle { get; set; }
    public MechanicsDefinition Mechanics { get; set; }
    public TrackInfoDto LastTrack { get; set; }
    public int TotalTracksCount { get; set; }
    public long TotalTracksCashback { get; set; }
    public string Currency { get; set; }
    public Guid? AcceptGroupId { get; set; }
    public bool? IsAccepted { get; set; }

    /// <summary>
    /// Marked required, so code creating this object must set it, along with RequiredCardTypes,
    /// Artifacts and AdditionalValidators, in its initializer.
    /// </summary>
    public required IReadOnlyDictionary<string, CampaignImage> Images { get; set; }
    /// <summary>
    /// Two-level string-keyed image map; unlike Images it is not required and may stay null.
    /// </summary>
    public Dictionary<string, Dictionary<string, CampaignImage>> ImagesForLocalization { get; set; }

    public required IReadOnlyCollection<RequiredCardType> RequiredCardTypes { get; set; }

    public required IReadOnlyCollection<CampaignArtifact> Artifacts { get; set; }
    public required IReadOnlyCollection<AdditionalCampaignValidator> AdditionalValidators { get; set; }
    public string[] Tags { get; set; }
}
