namespace PaymentProcessing.Forte.Contracts
{
    /// <summary>
    /// A transaction of Forte's settled-transaction search, with Forte's JSON field names.
    /// </summary>
    public class SearchSettledTransactionResult
    {
        public string method { get; set; }
        public string settle_type { get; set; }
        public string settle_response_code { get; set; }
    }
}
