/*
 * Local client options, read elsewhere through IOptions. Defaults are a 3-second timeout, a 1.5
 * timeout factor and a hidden exit. A null ApplicationUpdateInterval makes AutoUpdateService check
 * every four hours.
 */
using System;

namespace RALDATIA.Client.Settings
{
    public class LocalSettings
    {
        public string AlternativeConfigurationUrl { get; set; }

        public string AlternativeUpdateDomain { get; set; }

        public TimeSpan? ApplicationUpdateInterval { get; set; }

        public int TimeoutSeconds { get; set; }

        public float TimeoutFactor { get; set; }

        public bool HideExit { get; set; }

        public LocalSettings()
        {
            TimeoutSeconds = 3;
            TimeoutFactor = 1.5f;
            HideExit = true;
        }

        public bool AlternativeAppCommunication { get; set; }
    }
}
