/*
 * Holds the application-wide settings as typed properties and converts them to and from string
 * key/value pairs. The dictionary constructor parses each stored string through SettingsHelper and
 * falls back to a default when a key is absent or does not parse. Enumerating the object turns
 * each property back into a string pair under the same key, so a loaded instance can be saved just
 * by iterating it. Keys names exactly the ten keys the enumerator yields, and the storage layer
 * filters on it, so a new setting needs Keys, both constructors and GetEnumerator extended
 * together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DorvaRa.Core.Services.Settings;

namespace DorvaRa.Core.Services
{
    public class GlobalSettings: IEnumerable<KeyValuePair<string, string>>
    {
        /// <summary>
        /// Every key this class reads and writes; GlobalSettingsLogic loads only stored rows whose
        /// key appears here.
        /// </summary>
        public static readonly string[] Keys=new string[]
        {
            GlobalSettingKeys.SiteAddress,
            GlobalSettingKeys.HttpTimeOut,
            GlobalSettingKeys.CleanPaymentsPeriodInDays,
            GlobalSettingKeys.LastUserName,
            GlobalSettingKeys.LastPassword,
            GlobalSettingKeys.LoginOnEveryRun,
            GlobalSettingKeys.Printer,
            GlobalSettingKeys.PrintSigningVoucher,
            GlobalSettingKeys.PrintClientVoucher,
            GlobalSettingKeys.ChannelType,
        };

        /// <summary>
        /// Keys whose stored value is kept, not replaced, when the new value is null or empty;
        /// GlobalSettingsLogic checks this list on save.
        /// </summary>
        public static readonly string[] NotNullKeys=new string[]
        {
            GlobalSettingKeys.SiteAddress,
            GlobalSettingKeys.HttpTimeOut,
            GlobalSettingKeys.CleanPaymentsPeriodInDays,
        };

        /// <summary>
        /// Fallbacks when an entry is absent or does not parse: SiteAddress becomes null,
        /// HttpTimeOut TimeSpan.Zero, the period 0, the three flags true and ChannelType Http,
        /// while an absent string key becomes empty. For example, a stored "false" for
        /// LoginOnEveryRun gives false, but "no" fails to parse and gives true.
        /// </summary>
        public GlobalSettings(IDictionary<string, string> settings): this(
            SettingsHelper.GetUriSetting(settings, GlobalSettingKeys.SiteAddress),
            SettingsHelper.GetTimeSpanSetting(settings, GlobalSettingKeys.HttpTimeOut),
            SettingsHelper.GetIntSetting(settings, GlobalSettingKeys.CleanPaymentsPeriodInDays),
            SettingsHelper.GetStringSetting(settings, GlobalSettingKeys.LastUserName),
            SettingsHelper.GetStringSetting(settings, GlobalSettingKeys.LastPassword),
            SettingsHelper.GetBoolSetting(settings, GlobalSettingKeys.LoginOnEveryRun, true),
            SettingsHelper.GetStringSetting(settings, GlobalSettingKeys.Printer),
            SettingsHelper.GetBoolSetting(settings, GlobalSettingKeys.PrintSigningVoucher, true),
            SettingsHelper.GetBoolSetting(settings, GlobalSettingKeys.PrintClientVoucher, true),
            SettingsHelper.GetEnumSetting(settings, GlobalSettingKeys.ChannelType, ServerChannelType.Http))
        {

        }
        public GlobalSettings(
            Uri siteAddress,
            TimeSpan httpTimeOut,
            int cleanPaymentsPeriodInDays,
            string lastUserName,
            string lastPassword,
            bool loginOnEveryRun,
            string printer,
            bool printSigningVoucher,
            bool printClientVoucher,
            ServerChannelType channelType)
        {
            this.SiteAddress=siteAddress;
            this.HttpTimeOut=httpTimeOut;

            this.CleanPaymentsPeriodInDays=cleanPaymentsPeriodInDays;

            this.LastUserName=lastUserName;
            this.LastPassword=lastPassword;
            this.LoginOnEveryRun=loginOnEveryRun;
            this.Printer=printer;
            this.PrintSigningVoucher=printSigningVoucher;
            this.PrintClientVoucher=printClientVoucher;
            this.ChannelType=channelType;
        }
        /// <summary>
        /// Leaves every property at its language default, so the three flags are false here, unlike
        /// the true fallbacks of the dictionary constructor.
        /// </summary>
        public GlobalSettings()
        {
        }

        public Uri SiteAddress { get; set; }
        public TimeSpan HttpTimeOut { get; set; }
        public int CleanPaymentsPeriodInDays { get; set; }
        public string LastUserName { get; set; }
        public string LastPassword { get; set; }
        public bool LoginOnEveryRun { get; set; }
        public string Printer { get; set; }
        public bool PrintSigningVoucher { get; set; }
        public bool PrintClientVoucher { get; set; }
        public ServerChannelType ChannelType { get; set; }

        /// <summary>
        /// Yields the pairs in the same order as Keys. The int is formatted with the invariant
        /// culture and the Uri as its OriginalString, which is null when SiteAddress is null.
        /// HttpTimeOut and ChannelType go through the generic struct overload and use ToString,
        /// which GetTimeSpanSetting and GetEnumSetting parse back.
        /// </summary>
        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            yield return SettingsHelper.GetPair(GlobalSettingKeys.SiteAddress, SiteAddress);
            yield return SettingsHelper.GetPair(GlobalSettingKeys.HttpTimeOut, HttpTimeOut);
            yield return SettingsHelper.GetPair(GlobalSettingKeys.CleanPaymentsPeriodInDays, CleanPaymentsPeriodInDays);
            yield return SettingsHelper.GetPair(GlobalSettingKeys.LastUserName, LastUserName);
            yield return SettingsHelper.GetPair(GlobalSettingKeys.LastPassword, LastPassword);
            yield return SettingsHelper.GetPair(GlobalSettingKeys.LoginOnEveryRun, LoginOnEveryRun);
            yield return SettingsHelper.GetPair(GlobalSettingKeys.Printer, Printer);
            yield return SettingsHelper.GetPair(GlobalSettingKeys.PrintSigningVoucher, PrintSigningVoucher);
            yield return SettingsHelper.GetPair(GlobalSettingKeys.PrintClientVoucher, PrintClientVoucher);
            yield return SettingsHelper.GetPair(GlobalSettingKeys.ChannelType, ChannelType);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
