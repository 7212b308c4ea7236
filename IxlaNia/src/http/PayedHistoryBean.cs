/*
 * Holds one paid-order history entry; every field, including date and amount, is a string.
 */
using System;

namespace IxlaNia.http
{
    public class PayedHistoryBean
    {
        public String OrderDate { get; set; }

        public String OrderNo { get; set; }
        public String OrderMoney { get; set; }

        public String OrderPackage { get; set; }

    }
}
