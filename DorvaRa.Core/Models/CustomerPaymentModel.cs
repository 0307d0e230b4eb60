/*
 * Flat payment record with column-style names. PAY_TYPE and STATUS are plain numbers here, not the
 * enums that Payment uses.
 */
using System;

namespace DorvaRa.Core.Models 
{
    public class CustomerPaymentModel
    {
        public int ID { get; set; }
        public string CLIENT_DORVARA_ID { get; set; }
        public int PAY_TYPE { get; set; }
        public DateTime PAY_TIMESTAMP { get; set; }
        public long PAY_NUMBER { get; set; }
        public double PAY_SUM { get; set; }
        public uint STATUS { get; set; }
	}
}
