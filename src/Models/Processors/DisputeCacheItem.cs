/*
 * DisputeCacheItem is one cached dispute record implementing IDispute, with display names for grid
 * columns. StatusText turns the DisputeStatus enum into a readable label for display. Both Status
 * and StatusText carry the display name "Status", so a grid bound to this type can show two
 * columns with the same heading.
 */
using PaymentProcessing.Processors;
using System;
using System.ComponentModel;
using System.Diagnostics;


namespace PaymentProcessing.Models.Processors
{
    /// <summary>
    /// All members are public and settable, with StatusText being the only computed one.
    /// </summary>
    public class DisputeCacheItem : IDispute
    {
        public int Id { get; set; }

        public int AchId { get; set; }

        [DisplayName("Customer #")]
        public string CustomerNumber { get; set; }

        [DisplayName("Merchant Id")]
        public string MerchantId { get; set; }


        [DisplayName("Trace #")]
        public string TraceNumber { get; set; }

        [DisplayName("Dispute #")]
        public string DisputeNumber { get; set; }

        [DisplayName("Dispute Token")]
        public string DisputeToken { get; set; }

        [DisplayName("Dispute Amount")]
        public decimal Amount { get; set; }

        [DisplayName("Last Updated")]
        public DateTime LastUpdated { get; set; }

        [DisplayName("Due Date")]
        public DateTime DueDate { get; set; }

        [DisplayName("Status")]
        public DisputeStatus Status { get; set; }

        /// <summary>
        /// Shares the "Status" heading with the enum property above.
        /// </summary>
        [DisplayName("Status")]
        public string StatusText
        {
            get {
                // Values are matched one by one, and only "DocumentsNeeded" gets a label that
                // differs from its enum name.
                switch (Status) {
                    case DisputeStatus.DocumentsNeeded: return "Documents Needed";
                    case DisputeStatus.Reviewing: return "Reviewing";
                    case DisputeStatus.Pending: return "Pending";
                    case DisputeStatus.Won: return "Won";
                    case DisputeStatus.Lost: return "Lost";
                    case DisputeStatus.Recalled: return "Recalled";
                    case DisputeStatus.Expired: return "Expired";
                    case DisputeStatus.Deleted: return "Deleted";
                    // Any value not listed above, such as an integer cast to DisputeStatus outside
                    // the named cases, is shown as "Unknown".
                    default: return "Unknown";
                }
            }
        }



    }
}
