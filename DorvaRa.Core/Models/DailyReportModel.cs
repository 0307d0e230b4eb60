/*
 * One daily report text with its day and client id, all stored as strings.
 */
namespace DorvaRa.Core.Models 
{
    public class DailyReportModel
    {
        public string DAILYREP_DAY { set; get; }

        public string DAILYREP { get; set; }

        public string CLIENT_DORVARA_ID { get; set; }
    }
}
