/*
 * Accepts or declines a customer's participation in a campaign and keeps a local record in step
 * with a remote platform. The public entry points find the campaign by code or id among
 * non-deleted campaigns. Acceptance is skipped when an unexpired accept already exists. Otherwise
 * the platform client is called and its exceptions are turned into validation or lock failures. A
 * successful accept upserts the CustomerCampaignAccept row keyed by the id the platform returns,
 * and a decline soft-deletes the active row by setting DeletedAt. Each write ends with
 * SaveChangesAsync on the shared DbContext.
 */
using Core.Exceptions;
using Core.Locking.Abstractions;
using Core.Storage.EntityFrameworkCore;
using FluentValidation;
using FluentValidation.Results;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace PublisherBackend.CampaignRetrievement.CampaignAcceptance
{
    public class CampaignAcceptor : ICampaignAcceptor
    {
        private readonly PublisherBackendDbContext _dbContext;
        private readonly IPlatformCampaignAcceptorClient _client;

        public CampaignAcceptor(PublisherBackendDbContext dbContext, IPlatformCampaignAcceptorClient client)
        {
            _dbContext = dbContext;
            _client = client;
        }

        public async Task Accept(Guid publisherId, string customerId, string campaignCode)
        {
            Guid campaignId = await GetCampaignIdByCode(campaignCode);

            // GetCampaignIdByCode yields Guid.Empty when no non-deleted campaign has this code, so
            // comparing with default means the campaign was not found.
            if (campaignId == default)
            {
                throw new NotFoundException();
            }

            // An active accept makes the call a no-op, so repeating Accept never reaches the
            // platform a second time; AsNoTracking is used because the row is only counted.
            bool hasCompletedAccepts = await GetCampaignAcceptQueryable(customerId, campaignId).AsNoTracking().AnyAsync();

            if (hasCompletedAccepts)
            {
                return;
            }

            await Accept(publisherId, customerId, campaignId, campaignCode);
        }
        
        public async Task Decline(Guid publisherId, string customerId, string campaignCode)
        {
            Guid campaignId = await GetCampaignIdByCode(campaignCode);

            if (campaignId == default)
            {
                throw new NotFoundException();
            }
            
            await Decline(publisherId, customerId, campaignId);
        }

        public async Task Accept(Guid publisherId, string customerId, Guid campaignId)
        {
            bool hasCompletedAccepts = await GetCampaignAcceptQueryable(customerId, campaignId).AsNoTracking().AnyAsync();

            if (hasCompletedAccepts)
            {
                return;
            }

            // The id overload has to resolve the code itself because the platform API addresses
            // campaigns by code.
            string campaignCode = await GetCampaignCodeByCampaignId(campaignId);

            if (string.IsNullOrWhiteSpace(campaignCode))
            {
                throw new NotFoundException();
            }

            await Accept(publisherId, customerId, campaignId, campaignCode);
        }

        public async Task Decline(Guid publisherId, string customerId, Guid campaignId)
        {
            // This query is tracked, unlike the checks in Accept, because DeletedAt is set on this
            // entity below; SingleOrDefaultAsync throws if more than one active accept matches.
            Storage.Models.CustomerCampaignAccept? existing = await GetCampaignAcceptQueryable(customerId, campaignId).SingleOrDefaultAsync();

            if (existing == null)
            {
                throw new NotFoundException();
            }

            string campaignCode = await GetCampaignCodeByCampaignId(campaignId);

            if (string.IsNullOrWhiteSpace(campaignCode))
            {
                throw new NotFoundException();
            }

            try
            {
                // A platform 404 arrives as CampaignNotFoundException and is swallowed, so the
                // local row is still soft-deleted; a 423 becomes LockNotAcquiredException and
                // leaves the row untouched.
                await _client.DeclineCampaign(publisherId, customerId, campaignCode);
            }
            catch (CampaignNotFoundException)
            {
                // nothing
            }
            catch (RemoteApiLockedException)
            {
                throw new LockNotAcquiredException();
            }

            existing.DeletedAt = DateTime.UtcNow;

            await _dbContext.SaveChangesAsync();
        }

        private async Task Accept(Guid publisherId, string customerId, Guid campaignId, string campaignCode)
        {
            PlatformCreateOrUpdateResponse response;
            
            try
            {
                // The filter below catches only the not-acceptable and not-found subclasses, so a
                // bare AcceptRequestUnprocessableException or a RemoteApiUnusableException
                // propagates unchanged. Each mapped failure is reported on the isAccepted field.
                response = await _client.AcceptCampaign(publisherId, customerId, campaignCode);
            }
            catch (AcceptRequestUnprocessableException e)
                when (e is CampaignNotAcceptableException or CampaignNotFoundException)
            {
                throw new ValidationException(new[]
                {
                    new ValidationFailure("isAccepted", "notAcceptable"),
                });
            }
            catch (AcceptsLimitExceededException)
            {
                throw new ValidationException(new[]
                {
                    new ValidationFailure("isAccepted", "acceptsLimitExceeded"),
                });
            }
            catch (AcceptanceForbiddenException)
            {
                throw new ValidationException(new[]
                {
                    new ValidationFailure("isAccepted", "forbidden"),
                });
            }
            catch (RemoteApiLockedException)
            {
                throw new LockNotAcquiredException();
            }

            // Guards against storing an accept for a different campaign than the one requested.
            if (response.CampaignCode != campaignCode)
            {
                throw new InvalidOperationException("Returned campaign code differs from local.");
            }

            // The lookup uses the platform's id without the NotDeleted filter, so an accept that
            // was declined earlier is found and revived by clearing DeletedAt rather than inserted
            // again.
            Storage.Models.CustomerCampaignAccept? accept = await _dbContext.CustomerCampaignAccepts
                .SingleOrDefaultAsync(x => x.Id == response.Id);

            if (accept != null)
            {
                // The check compares against the stored customer, not the caller's customerId, so
                // an id already owned by another customer is rejected.
                if (accept.CustomerId != response.CustomerId)
                {
                    throw new InvalidOperationException("Platform returned obscure campaign accept.");
                }

                accept.DeletedAt = null;
                accept.StartedAt = response.StartedAt;
                accept.FinishedAt = response.FinishedAt;
            }
            else
            {
                // New rows take customerId and campaignId from the local values rather than from
                // the response.
                Storage.Models.CustomerCampaignAccept created = new()
                {
                    Id = response.Id,
                    PublisherId = publisherId,
                    CustomerId = customerId,
                    CampaignId = campaignId,
                    CreatedAt = DateTime.UtcNow,
                    StartedAt = response.StartedAt,
                    FinishedAt = response.FinishedAt
                };

                _dbContext.CustomerCampaignAccepts.Add(created);
            }

            await _dbContext.SaveChangesAsync();
        }

        private Task<string> GetCampaignCodeByCampaignId(Guid campaignId)
        {
            return _dbContext.Campaigns.NotDeleted()
                .Where(x => x.Id == campaignId)
                .Select(x => x.Code)
                .SingleOrDefaultAsync();
        }

        private Task<Guid> GetCampaignIdByCode(string campaignCode)
        {
            return _dbContext.Campaigns.NotDeleted()
                .Where(o => o.Code == campaignCode)
                .Select(o => o.Id)
                .SingleOrDefaultAsync();
        }

        /// <summary>
        /// FinishedAt &gt;= UtcNow keeps only accepts that have not yet expired; for example, an
        /// accept that finished yesterday does not block a new Accept and is not found by Decline.
        /// </summary>
        private IQueryable<Storage.Models.CustomerCampaignAccept> GetCampaignAcceptQueryable(string customerId, Guid campaignId)
        {
            return _dbContext.CustomerCampaignAccepts.NotDeleted()
                .Where(x => x.CustomerId == customerId && x.CampaignId == campaignId && x.FinishedAt >= DateTime.UtcNow);
        }
    }
}
