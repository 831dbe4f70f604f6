/*
 * Wraps a CRM API client and its authenticator, both built from settings plus an optional proxy
 * and user agent, and turns CRM data into widget models. AuthenticateAsync authenticates the
 * client and returns its token. GetTotalJobsForDateAsync sums the durations of one day's jobs.
 * GetPlannerAssignedProjectsAsync flattens the resources assigned for the week containing a date
 * into per-project hour figures. Both queries use the user id from settings, or else the id of the
 * client's logged-in user.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Renvetor.Crm.ApiClient;
using Renvetor.Crm.ApiClient.DelmarDtos;
using Renvetor.Tools.Common.Utils;

namespace Renvetor.Widgets.DataService
{
    /// <summary>
    /// Defines service for connecting to CRM.
    /// </summary>
    public sealed class CrmService : IDisposable
    {
        /// <summary>
        /// Crm authenticator.
        /// </summary>
        public CrmAuthenticator CrmAuthenticator => _crmAuthenticator;

        /// <summary>
        /// Crm client.
        /// </summary>
        public CrmClient CrmClient => _crmClient;

        private readonly CrmSettings _settings;
        private readonly CrmClient _crmClient;
        private readonly CrmAuthenticator _crmAuthenticator;
        private readonly ILogger<CrmService> _logger;
        /// <summary>
        /// Passed to the week start and end helpers so that week boundaries follow ru-RU rather
        /// than the current thread's culture.
        /// </summary>
        private static readonly CultureInfo CultureInfoRu = CultureInfo.GetCultureInfo("ru-RU");

        /// <summary>
        /// A user id set in settings takes precedence over the client's logged-in user. The result
        /// is null when neither is available.
        /// </summary>
        private int? LoggedUserId => _settings.UserId ?? CrmClient.LoggedUser?.UserId;

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="settings">Crm settings.</param>
        /// <param name="proxy">Proxy server.</param>
        /// <param name="agent">User agent.</param>
        /// <param name="logger">Logger.</param>
        public CrmService(CrmSettings settings, string? proxy, string? agent, ILogger<CrmService> logger)
        {
            _settings = settings;
            _logger = logger;
            _crmAuthenticator = new();
            if (!string.IsNullOrEmpty(proxy))
            {
                // The factory is replaced only when a proxy is given. Each call builds a new
                // HttpClient that owns and disposes its handler. The User-Agent header is added
                // only for a non-empty agent.
                _crmAuthenticator.HttpClientFactory = () =>
                {
                    var httpClient = new HttpClient(new HttpClientHandler
                    {
                        Proxy = new WebProxy(proxy),
                        UseProxy = true
                    }, true);
                    if (!string.IsNullOrEmpty(agent))
                    {
                        httpClient.DefaultRequestHeaders.Add("User-Agent", agent);
                    }
                    return httpClient;
                };
            }
            // The client also receives the proxy value as it stands, including null or empty.
            _crmClient = new(_crmAuthenticator, proxy);
            if (!string.IsNullOrEmpty(agent))
            {
                _crmClient.UserAgent = agent;
            }
        }

        /// <summary>
        /// Authenticates the client and returns the token.
        /// </summary>
        /// <param name="cancellationToken">Token for cancellation.</param>
        public async Task<TokenDto> AuthenticateAsync(CancellationToken cancellationToken = default)
        {
            // The token is read only after authentication has completed.
            await _crmClient.AuthenticateAsync(true, cancellationToken);
            return _crmClient.GetToken();
        }

        /// <summary>
        /// Gets calculated jobs.
        /// </summary>
        /// <param name="date">Date.</param>
        /// <param name="cancellationToken">Token for cancellation.</param>
        public async Task<CrmJobsModel> GetTotalJobsForDateAsync(DateOnly date, CancellationToken cancellationToken = default)
        {
            // This logs the settings value rather than LoggedUserId, so it shows null when the
            // fallback user id is the one used.
            _logger.LogDebug("Getting total jobs for user {UserId} and date {Date}.", _settings.UserId, date);

            // The range is the given date alone, as a finish date is inclusive. The value has an
            // unspecified DateTimeKind.
            var startOfDay = new DateTime(date.Year, date.Month, date.Day);

            var jobs = await CrmClient.Tasks.SearchJobsAsync(startOfDay, startOfDay, LoggedUserId, cancellationToken: cancellationToken);

            // Durations are treated as minutes. For example, jobs of 30 and 45 give a
            // TotalDuration of 1 hour 15 minutes, and no jobs give zero.
            return new CrmJobsModel
            {
                TotalDuration = TimeSpan.FromMinutes(jobs.Sum(j => j.Duration)),
                Date = date
            };
        }

        /// <summary>
        /// Gets projects for which user has assigned resources per week.
        /// </summary>
        /// <param name="date">Date.</param>
        /// <param name="cancellationToken">Token for canellation.</param>
        public async Task<IReadOnlyList<PlannerAssignedProjectsModel>> GetPlannerAssignedProjectsAsync(DateTime date, CancellationToken cancellationToken = default)
        {
            _logger.LogDebug("Getting planner assigned projects for user {UserId} and date {Date}.", _settings.UserId, date);

            // Both bounds are derived from the same date, so the query covers the single week that
            // contains it.
            var startOfWeek = date.GetStartOfPeriod(DateTimePeriod.Weekly, CultureInfoRu);
            var endOfWeek = date.GetEndOfPeriod(DateTimePeriod.Weekly, CultureInfoRu);

            // The resources of every returned record are concatenated without merging, so a
            // project present in several records yields several entries.
            var assigned = (await CrmClient.ProjectsAssigned.GetProjectAssignedByWeeksAsync(
                    startOfWeek,
                    endOfWeek,
                    userId: LoggedUserId, workTypeId: null, projectId: null,
                    cancellationToken: cancellationToken))
                .SelectMany(d => d.Resources);

            // A missing SpentMinutes counts as zero. Decimal division keeps fractions, so 90
            // minutes becomes 1.5 hours. Entries are ordered by assigned hours, highest first, and
            // copied to an array.
            return assigned
                .Select(r => new PlannerAssignedProjectsModel
                {
                    ProjectId = r.ProjectId,
                    ProjectName = r.ProjectName,
                    AssignedHours = r.AssignedHours,
                    SpentHours = r.SpentMinutes.GetValueOrDefault() / 60m
                })
                .OrderByDescending(r => r.AssignedHours)
                .ToArray();
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Only the client is disposed here. The authenticator and any HttpClient made by its
            // factory are not disposed by this method.
            _crmClient.Dispose();
        }
    }
}
