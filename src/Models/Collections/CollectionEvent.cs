/*
 * Plain data holder for one collection activity recorded against a customer, carrying activity,
 * queue and status codes, a payment and a balance, and links to a credit and a deposit by id.
 */
using System;

namespace PaymentProcessing.Models.Collections
{
    public class CollectionEvent
    {
        public int Id { get; set; }
        public string CustomerNumber { get; set; }
        public int CollectionActivityId { get; set; }
        public string CollectionActivityCode { get; set; }
        public int CollectionQueueId { get; set; }
        public DateTime PostingDate { get; set; }
        public string Description { get; set; }
        public string CollectionStatusCode { get; set; }
        public decimal Payment { get; set; }
        public decimal Balance { get; set; }
        public int CreditId { get; set; }
        public int DepositId { get; set; }
        public string UserCode { get; set; }
    }
}
