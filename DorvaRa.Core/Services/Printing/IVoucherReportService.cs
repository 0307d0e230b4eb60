/*
 * Prints a voucher from template bytes, filling it with payment fields gathered in PrintPayParams,
 * and returns whether printing succeeded.
 */
namespace DorvaRa.Core.Services.Printing
{
    /// <summary>
    /// A mutable struct is copied when passed; unset numeric fields are zero and unset strings
    /// null.
    /// </summary>
    public struct PrintPayParams
    {
        public int PayID;
        public byte PayType;
        public string PayTypeName; 
        public byte MaxNumbCnt;
        public string PayNumber;
        public double PaySum;
        public string SessionID;
        public System.DateTime PayTimestamp;
        public double TransferedSum;
        public double DepositSum;
        public double BonusPrizeSum;
        public double BonusSum;
        public double BonusRemaind;
    }

    public interface IVoucherReportService
    {
        bool PrintVoucherFromTemplate(byte[] templateData, PrintPayParams printPayParams);
    }
}
