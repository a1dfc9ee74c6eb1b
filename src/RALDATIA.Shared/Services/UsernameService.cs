/*
 * Gathers user names from every username probe, lower-cased, split on commas and with duplicates
 * removed. SessionService sends the result when it requests a session id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RALDATIA.Shared.Interfaces;
using Microsoft.Extensions.Logging;

namespace RALDATIA.Shared.Services
{
    internal class UsernameService : IUsernameService
    {
        private readonly IUsernameProbe[] _usernameProbes;
        private readonly ILogger<UsernameService> _logger;

        public UsernameService(
            IUsernameProbe[] usernameProbes,
            ILogger<UsernameService> logger)
        {
            _usernameProbes = usernameProbes;
            _logger = logger;
        }

        public string[] GetUsernames()
        {
            var probeValues = new List<string>();
            foreach (var probe in _usernameProbes)
            {
                try
                {
                    // A probe that throws, including one whose Username is null, is logged and
                    // skipped so that the other probes still count.
                    var value = probe.Username.ToLower();
                    if (!string.IsNullOrEmpty(value))
                    {
                        // Example: "Ann,Bob" adds "ann" and "bob". Parts are not trimmed, so "ann,
                        // bob" yields " bob", and empty parts from ",," are kept.
                        probeValues.AddRange(value.Split(','));
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error while getting value for probe {probeType}.", probe.GetType().Name);
                }
            }

            // Distinct keeps the first-seen order, so earlier probes come first in the result.
            return probeValues.Distinct().ToArray();
        }
    }
}
