/*
 * Chooses and applies the process culture. The constructor picks an initial language from UI
 * configuration or the current culture, then subscribes to globalization notifications so later
 * changes go through SetCulture as well. SetCulture can append a country from a fixed table, sets
 * the default and current cultures, and calls the callback only when something changed. Errors are
 * logged and leave the previous culture in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelviVia.Agent.Core.Crosscutting;
using TelviVia.Agent.Core.Logging;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Services.Payload.Commands;

namespace TelviVia.Agent.Core.Services.Globalization
{
    public class GlobalizationService : IGlobalizationService, INotificationAwareService
    {
        private const string CountryCodeSeparator = "-";
        private readonly ILogger<GlobalizationService> _logger;
        private readonly bool _useCustomCountry;
        private Action<CultureInfo> _cultureChangedCallback;

        public CultureInfo CultureInfo { get; set; }

        /// <summary>
        /// The constructor has already run SetCulture before this can be called, so the callback
        /// sees only later changes.
        /// </summary>
        public void ConfigureCallbacks(Action<CultureInfo> cultureChangedCallback)
        {
            _cultureChangedCallback = cultureChangedCallback;
        }
        
        /// <summary>
        /// Maps a two-letter language to the country appended in custom-country mode; ES appears
        /// for both es and ca.
        /// </summary>
        private readonly Dictionary<string, string> _countryCodes = new()
        {
            { "en", "US" },
            { "pt", "PT" },
            { "fr", "FR" },
            { "es", "ES" },
            { "ca", "ES" }
        };

        public GlobalizationService(
            ILogger<GlobalizationService> logger,
            IServiceNotificationManager serviceNotificationManager,
            Models.IUiConfiguration uiConfiguration)
        {
            _logger = logger;
            
            var customCountry = ProductHelper.GetCustomCountryCode();
            if (!string.IsNullOrEmpty(customCountry))
            {
                _logger.LogInformation("Custom Country = " + customCountry);
            }
            
            // Only the value "true", in any case, turns the mode on; any other non-empty value is
            // logged but ignored.
            _useCustomCountry = customCountry != null && customCountry.Equals(bool.TrueString, StringComparison.InvariantCultureIgnoreCase);
            if (_useCustomCountry)
            {
                _logger.LogInformation("Using custom country code for languages");
            }

            var initialLanguage = string.Empty;

            // While terms of use are still to be shown, the configured language is skipped in
            // favour of the system language.
            if (!uiConfiguration.ShowTermsOfUse)
            {
                initialLanguage = new CultureInfo(uiConfiguration.Language).TwoLetterISOLanguageName;
            }
            
            if (string.IsNullOrEmpty(initialLanguage))
            {
                initialLanguage = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
            }

            var currentCulture = CultureInfo.CurrentCulture.Name;
            // This applies only to a region-qualified culture whose language is not in the table;
            // for example, with culture de-FR and language de, country FR maps back to fr.
            if (currentCulture.Contains(CountryCodeSeparator) && !_countryCodes.ContainsKey(initialLanguage))
            {
                var currentCountryCode = currentCulture.Split(CountryCodeSeparator)[1];
                if (_countryCodes.ContainsValue(currentCountryCode))
                {
                    initialLanguage = _countryCodes.Where(x => x.Value.Equals(currentCountryCode)).Select(x => x.Key).First();
                }
            }

            SetCulture(initialLanguage);

            serviceNotificationManager.Subscribe(this, new List<ServiceNotificationEnum>
            {
                ServiceNotificationEnum.GlobalizationConfigurationReceived
            });
        }

        public Task Notify(IServiceNotification request, CancellationToken cancellationToken)
        {
            // This is a direct cast; the subscription covers only
            // GlobalizationConfigurationReceived, and any other request type would throw
            // InvalidCastException.
            var globalizationConfigurationReceived = (GlobalizationConfigurationReceived)request;
            SetCulture(globalizationConfigurationReceived.Language);
            return Task.CompletedTask;
        }

        private void SetCulture(string languageName)
        {
            try
            {
                var cultureName = languageName;
                if (_useCustomCountry)
                {
                    // For example, pt becomes pt-PT, while an unmapped language such as de falls
                    // back to en-US; without custom-country mode, the name is used unchanged.
                    if (_countryCodes.ContainsKey(languageName))
                    {
                        cultureName = cultureName.Insert(cultureName.Length, CountryCodeSeparator);
                        cultureName = cultureName.Insert(cultureName.Length, _countryCodes[languageName]);
                    }
                    else
                    {
                        cultureName = "en-" + _countryCodes["en"];
                    }
                }

                _logger.LogDebug("The culture name to be set is: " + cultureName);
                
                // An unknown name throws here, and the catch below leaves the previous CultureInfo
                // untouched.
                CultureInfo = CultureInfo.GetCultureInfo(cultureName);

                // All four cultures must already match to skip the update, so a repeated identical
                // language neither resets cultures nor fires the callback.
                if (!CultureInfo.CurrentCulture.Equals(CultureInfo)
                    || !CultureInfo.CurrentUICulture.Equals(CultureInfo)
                    || !CultureInfo.Equals(CultureInfo.DefaultThreadCurrentCulture)
                    || !CultureInfo.Equals(CultureInfo.DefaultThreadCurrentUICulture))
                {
                    _logger.LogInformation("Setting culture name = " + cultureName);

                    var cultureInfo = CultureInfo;
                    // The default pair applies to threads that have not set their own culture, and
                    // the current pair applies to the calling thread.
                    CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
                    CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
                    CultureInfo.CurrentUICulture = cultureInfo;
                    CultureInfo.CurrentCulture = cultureInfo;
                    
                    if (_cultureChangedCallback != null)
                    {
                        _cultureChangedCallback.Invoke(CultureInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
            }
        }
    }
}
