namespace PaymentProcessing.Models
{
    /// <summary>
    /// Id, code and description of a lookup row (branch, category, item, term, account).
    /// </summary>
    public class LookupItem
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public bool Inactive { get; set; }

        public LookupItem()
        {
        }

        public LookupItem(int id, string code, string description)
        {
            Id = id;
            Code = code;
            Description = description;
        }
    }
}
