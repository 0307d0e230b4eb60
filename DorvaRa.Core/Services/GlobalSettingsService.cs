/*
 * Loads global settings and replaces out-of-range values with defaults, saving them back before
 * returning. Both load and save go through GlobalSettingsLogic with the injected session.
 */
using DorvaRa.Core.DataAccess;
using DorvaRa.Core.PersistenceModel;
using DorvaRa.Core.Services.Settings;
using System;

namespace DorvaRa.Core.Services
{
    public class GlobalSettingsService : IGlobalSettingsService
    {
        private readonly IDbSession dbSession;

        public GlobalSettingsService(IDbSession dbSession)
        {
            this.dbSession = dbSession;
        }

        public GlobalSettings LoadSettings()
        {
            GlobalSettings settings = GlobalSettingsLogic.LoadSettingsCore(dbSession);
            bool toSave = false;

            if (settings.SiteAddress == null)
            {
                settings.SiteAddress = new Uri("https://service.example:61234");
                toSave = true;
            }

            // The accepted timeout range is 10 to 1000 seconds; for example, 5 seconds or 1200
            // seconds becomes 45.
            if (settings.HttpTimeOut.TotalSeconds > 1000 || settings.HttpTimeOut.TotalSeconds < 10)
            {
                settings.HttpTimeOut = TimeSpan.FromSeconds(45);
                toSave = true;
            }

            // The accepted clean period is 2 to 200 days; anything else becomes 7.
            if (settings.CleanPaymentsPeriodInDays > 200 || settings.CleanPaymentsPeriodInDays < 2)
            {
                settings.CleanPaymentsPeriodInDays = 7;
                toSave = true;
            }

            if (toSave)
            {
                // Any repair also forces a login on every run from then on, because the flag is
                // saved with the repaired values.
                settings.LoginOnEveryRun = true;
                SaveSettings(settings);
            }

            // Reloading returns what the store now holds rather than the repaired object in
            // memory.
            return GlobalSettingsLogic.LoadSettingsCore(dbSession);
        }

        public void SaveSettings(GlobalSettings settings)
        {
            GlobalSettingsLogic.SaveSettingsCore(settings, dbSession);
        }
    }
}
