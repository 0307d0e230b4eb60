/*
 * Loads and saves the whole GlobalSettings object as a single unit.
 */
namespace DorvaRa.Core.Services
{
    public interface IGlobalSettingsService
    {
        GlobalSettings LoadSettings();
        void SaveSettings(GlobalSettings settings);
    }
}
