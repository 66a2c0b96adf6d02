/*
 * Job number with description for a list; the job number column is captioned Job Number.
 */
using System.ComponentModel;

namespace PaymentProcessing.Models.Miscellaneous
{
    public class JobNumberComboItem
    {
        [DisplayName("Job Number")]
        public string JobNumber { get; set; }
        public string Description { get; set; }
    }
}
