/*
 * Switches for automating submission, posting and previously funded posting and for live
 * authorization, plus the authorization company id and the user code of the last change.
 */
namespace PaymentProcessing.Models.Miscellaneous
{
    public class ApplicationSettings
    {
        public bool AutomateSubmitTransactions { get; set; }
        public bool AutomatePostTransactions { get; set; }

        public string LastModifiedUserCode { get; set; } = "";

        public bool AutomatePreviouslyFundedPostTransactions { get; set; }
        public bool AuthorizeLiveService { get; set; }
        public int AuthorizationCompanyId { get; set; }
    }
}
