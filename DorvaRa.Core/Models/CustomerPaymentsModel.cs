using System.Collections.Generic;

namespace DorvaRa.Core.Models
{
    /// <summary>
    /// One page of the client's payments; CurrentPage is the zero-based index of the page returned.
    /// </summary>
    public class CustomerPaymentsModel
    {
        public List<CustomerPaymentModel> Data { get; set; }

        public int CurrentPage { get; set; }
    }
}
