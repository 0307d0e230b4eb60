/*
 * Persisted payment row holding the client, operator, subscriber number, sum, two status fields
 * and a timestamp. The auto-properties and PayTimestamp become columns. The four [Ignore]
 * properties only produce display text: StatusDescr from Status, and the others from masked bit
 * groups of PayStatus.
 */
using System;
using DorvaRa.Core.DataAccess;
using DorvaRa.Core.Services;
using SQLite;

namespace DorvaRa.Core.PersistenceModel
{
    public class Payment : DataEntity
    {
        private DateTime payTimestamp;

        public Payment()
        {
        }

        /// <summary>
        /// SQLite generates Id when the row is inserted.
        /// </summary>
        [PrimaryKey, Unique, AutoIncrement]
        public int Id { get; set; }

        /// <summary>
        /// MaxLength sets the column size that sqlite-net declares for this field when it creates
        /// the table.
        /// </summary>
        [MaxLength(20)]
        public string ClientDorvaRaId { get; set; }

        public int PayId { get; set; }

        public PayType PayType { get; set; }

        public DateTime PayTimestamp
        {
            get
            {
                return payTimestamp;
            }
            // Only the Kind changes, never the clock value: a UTC value of 10:00 is kept as 10:00
            // and marked Local, with no time-zone shift.
            set
            {
                // передается в формате локального времени (без таймзоны)
                payTimestamp = new DateTime(value.Ticks, DateTimeKind.Local);
            }
        }

        public long PayNumber { get; set; }

        public double PaySum { get; set; }

        /// <summary>
        /// PayStatus packs several bit groups (CTT, PSC, external app) that the display properties
        /// below read one at a time.
        /// </summary>
        public PayStatus PayStatus { get; set; }

        /// <summary>
        /// Status is separate from PayStatus and alone decides StatusDescr.
        /// </summary>
        public PaymentStatus Status { get; set; }

        [Ignore]
        public string StatusDescr
        {
            get
            {
                // New, Transfered and External map to Russian labels; any other Status gives an
                // empty string.
                if (this.Status == PaymentStatus.New)
                {
                    return "Новый";
                }
                else if (this.Status == PaymentStatus.Transfered)
                {
                    return "Оплачен";
                }
                else if(this.Status == PaymentStatus.External)
                {
                    return "Внешний";
                }

                return "";
            }
        }

        [Ignore]
        public string PayStatusCTT
        {
            get
            {
                // The CTT mask keeps one bit group of PayStatus, so other bits never change the
                // letter. Values outside the six listed codes give "?".
                var statusCtt = this.PayStatus & PersistenceModel.PayStatus.ptsCTTMask;

                if (statusCtt == PersistenceModel.PayStatus.ptsCTTConfirmed)
                    return "O";
                else if (statusCtt == PersistenceModel.PayStatus.ptsCTTPostponed)
                    return "P";
                else if (statusCtt == PersistenceModel.PayStatus.ptsCTTPostCnfrmStrt)
                    return "S";
                else if (statusCtt == PersistenceModel.PayStatus.ptsCTTPostCnfrmFin)
                    return "F";
                else if (statusCtt == PersistenceModel.PayStatus.ptsCTTBlackListResOk)
                    return "B";
                else if (statusCtt == PersistenceModel.PayStatus.ptsCTTBlackListResErr)
                    return "E";
                else return "?";
            }
        }

        [Ignore]
        public string PayStatusPSC
        {
            get
            {
                // Uses the same scheme as PayStatusCTT over the PSC bit group, so one payment can
                // show different letters for the two groups.
                var statusPsc = this.PayStatus & PersistenceModel.PayStatus.ptsPSCMask;

                if (statusPsc == PersistenceModel.PayStatus.ptsPSCConfirmed)
                    return "O";
                else if (statusPsc == PersistenceModel.PayStatus.ptsPSCPostponed)
                    return "P";
                else if (statusPsc == PersistenceModel.PayStatus.ptsPSCPostCnfrmStrt)
                    return "S";
                else if (statusPsc == PersistenceModel.PayStatus.ptsPSCPostCnfrmFin)
                    return "F";
                else if (statusPsc == PersistenceModel.PayStatus.ptsPSCBlackListResOk)
                    return "B";
                else if (statusPsc == PersistenceModel.PayStatus.ptsPSCBlackListResErr)
                    return "E";
                else return "?";
            }
        }

        [Ignore]
        public string PayStatusExtApp
        {
            get
            {
                // Only the value under the external-app mask is checked; anything other than the
                // DorvaRa client flag gives an empty string.
                var statusPay = this.PayStatus & PersistenceModel.PayStatus.ptsPayFromExtAppMask;

                if(statusPay == PersistenceModel.PayStatus.ptsPayFromDorvaraClient)
                    return "T";
                
                return "";
            }
        }

    }
}
