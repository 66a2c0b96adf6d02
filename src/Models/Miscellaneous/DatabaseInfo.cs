/*
 * Connection details for one company: database server, instance and name, plus a separate document
 * server and its instance.
 */
namespace PaymentProcessing.Models.Miscellaneous
{
    public class DatabaseInfo
    {
        public int CompanyId { get; set; }
        public string CompanyName { get; set; }
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }

        public string DocumentServerName { get; set; }

        public string ServerInstanceName { get; set; }

        public string DocumentServerInstanceName { get; set; }
    }
}
