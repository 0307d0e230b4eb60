/*
 * Lists the string names under which each global setting is stored and exchanged. Stored rows are
 * matched on these exact strings, so a changed value no longer finds rows saved under the old one.
 */
namespace DorvaRa.Core.Services.Settings
{
    public class GlobalSettingKeys
    {
        public const string SiteAddress="SiteAddress";
        public const string HttpTimeOut="HttpTimeOut";
        public const string CleanPaymentsPeriodInDays="CleanPaymentsPeriod";
        public const string LastUserName="LastuserName";
        public const string LastPassword="LastPassword";
        public const string LoginOnEveryRun="LoginOnEveryRun";
        public const string Printer="Printer";
        public const string PrintSigningVoucher="PrintSigningVoucher";
        public const string PrintClientVoucher="PrintClientVoucher";
        public const string ChannelType="ChannelType";
    }
}
