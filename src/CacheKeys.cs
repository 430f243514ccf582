/*
 * Builds string cache keys, each starting with its method name and a colon.
 */
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using PublisherBackend.CustomerManagement.Contracts;

namespace PublisherBackend.CampaignRetrievement;

public static class CacheKeys
{
    /// <summary>
    /// The customer id and the GUID's default string form are joined with no separator, e.g.
    /// "CustomerCampaignsData:c1" then the hyphenated GUID.
    /// </summary>
    public static string CustomerCampaignsData(string customerId, Guid publisherId)
    {
        var prefix = nameof(CustomerCampaignsData);
        return $"{prefix}:{customerId}{publisherId}";
    }

    /// <summary>
    /// UTM options go through JSON serialization before hashing, so a change in any serialized
    /// option value gives a different key.
    /// </summary>
    public static string CustomerCampaignPermission(string customerId, UtmOptions utmOptions, Guid publisherId)
    {
        var prefix = nameof(CustomerCampaignPermission);
        var utmOptionsString = JsonConvert.SerializeObject(utmOptions);

        using (SHA256 sha = SHA256.Create())
        {
            var combinedString = customerId + utmOptionsString + publisherId;
            var hashBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(combinedString));
            // Each of the 32 hash bytes becomes two lowercase hex digits, so the suffix is always
            // 64 characters.
            var hashString = string.Join(string.Empty, hashBytes.Select(x => x.ToString("x2")));
            
            return $"{prefix}:{hashString}"; 
        }
    }
}
