/*
 * Result of a payment attempt: a PaymentResult with text and an id, and optionally the timestamp,
 * number and sum. The number and sum are kept as strings.
 */
using System;

namespace DorvaRa.Core.Models
{
    public class PayResultModel
    {
        public PaymentResult Result { get; set; }

        public string Description { get; set; }

        public int PayID { get; set; }

        public DateTime PayTimestamp { get; set; }

        public string PayNumber { get; set; }

        public string PaySum { get; set; }

        public PayResultModel()
        {
        }

        /// <summary>
        /// Runs the three-argument constructor first. When only that constructor is used,
        /// PayTimestamp stays DateTime.MinValue and PayNumber and PaySum stay null.
        /// </summary>
        public PayResultModel(PaymentResult result, string description, int payID, DateTime payTimestamp, string payNumber, string paySum) 
            : this(result, description, payID)
        {
            PayTimestamp = payTimestamp;
            PayNumber = payNumber;
            PaySum = paySum;
        }

        public PayResultModel(PaymentResult result, string description, int payID)
        {
            Result = result;
            Description = description;
            PayID = payID;
        }
    }
}
