/*
 * One logged purchase, written to the transaction history JSON and summed per ItemName when prices
 * are adjusted.
 */
using System;

namespace Dynamic_Economy.Utils
{
    public class Transaction
    {
        public ulong BuyerId { get; set; }
        public string ItemName { get; set; }
        public int Quantity { get; set; }
        public double PricePerUnit { get; set; }
        public DateTime TransactionTime { get; set; }
    }
}
