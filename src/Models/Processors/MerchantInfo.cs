/*
 * Holds one merchant's processor setup on top of ProcessorInfo, built from a database row by
 * MerchantInfoFromDataRow. GetProcessorType turns the stored provider name into a ProcessorType.
 * ValidateCredentials takes a ProcessorType, such as the one GetProcessorType returns, and checks
 * that the credentials that type needs are present. Branch is only exposed while SendBranch is
 * set.
 */
using System;
using System.Data;
using System.Linq;
using PaymentProcessing.Data;
using PaymentProcessing.Extensions;

namespace PaymentProcessing.Models.Processors
{
    public sealed class MerchantInfo:PaymentProcessing.Processors.ProcessorInfo, IDataItem
    {
        public int Id { get; set; }
        public string ProviderName { get; set; } //Forte
        public string TransmitterId { get; set; } //Transmit_Id  Forte
        public string LegacyPassword { get; set; } //Forte
        public char PCICompliant { get; set; }
        public string PCIAPILoginId { get; set; }
        public string PCISecureKey { get; set; }
        public string AVSPassword { get; set; }
        public string BatchDescription { get; set; } //Batch_Description
        public PaymentProcessing.Processors.ProcessorPostingInfo CCPosting { get; set; }
        public PaymentProcessing.Processors.ProcessorPostingInfo ACHPosting { get; set; }
        public bool TestService { get; set; }
        public bool CardUpdateService { get; set; }
        public bool SendBranch { get; set; }
        public bool FundingEnabled { get; set; }
        public DateTime UpdateServiceLastRun { get; set; }

        public PaymentProcessing.Processors.ProcessorType GetProcessorType()
        {
            // A null, empty or unrecognised name gives InvalidType. The match ignores case because
            // the name is upper-cased first.
            if(ProviderName.IsNullOrEmpty())
                return PaymentProcessing.Processors.ProcessorType.InvalidType;
            switch(ProviderName.ToUpper())
            {
                case "FORTE":
                    return PaymentProcessing.Processors.ProcessorType.Forte;
                case "INTEGRAPAY":
                    return PaymentProcessing.Processors.ProcessorType.IntegraPay;
                default:
                    return PaymentProcessing.Processors.ProcessorType.InvalidType;
            }
        }
        /// <summary>
        /// Only non-empty strings count, so a whitespace-only value passes. The two supported types
        /// need different sets: one needs Login, MerchantId, OrganizationId and SecureKey, and the
        /// other only Login and SecureKey. TestOnly, InvalidType and any other value always fail.
        /// </summary>
        public bool ValidateCredentials(PaymentProcessing.Processors.ProcessorType type)
        {
            switch (type)
            {
                case PaymentProcessing.Processors.ProcessorType.Forte:
                    return !(String.IsNullOrEmpty(this.Login) || String.IsNullOrEmpty(this.MerchantId) || String.IsNullOrEmpty(this.OrganizationId) || String.IsNullOrEmpty(this.SecureKey));
                case PaymentProcessing.Processors.ProcessorType.IntegraPay:
                    return !(String.IsNullOrEmpty(this.Login) || String.IsNullOrEmpty(this.SecureKey));
                case PaymentProcessing.Processors.ProcessorType.TestOnly:
                case PaymentProcessing.Processors.ProcessorType.InvalidType:
                default:
                    return false;
            }
        }


        /// <summary>
        /// The setter always stores the value, but the getter returns null while SendBranch is
        /// false. Because of this, the order in which Branch and SendBranch are assigned does not
        /// matter.
        /// </summary>
        public override string Branch
        {
            get
            {
                return this.SendBranch ? base.Branch : null;
            }
            set
            {
                base.Branch = value;
            }
        }

        /// <summary>
        /// A null row returns null. ToString on a DBNull column gives an empty string, so missing
        /// text becomes "" rather than null.
        /// </summary>
        public static MerchantInfo MerchantInfoFromDataRow(DataRow dr)
        {
            if (dr == null)
                return null;

            // Flags are true only for an exact "Y". Setup_Id is cast directly and throws
            // InvalidCastException when the column is null. PCICompliant takes the first
            // character, or '\0' for an empty value. Update_Service_Last_Run uses as, so DBNull
            // gives null and falls back to BaseExtensions.OAZeroDate.
            return new MerchantInfo()
            {
                ACHPosting = new PaymentProcessing.Processors.ProcessorPostingInfo()
                {
                    InvoiceDescription = dr["ACH_Invoice_Msg"].ToString(),
                    PaymentMethod = dr["ACH_Payment_Method"].ToString()
                },
                AVSPassword = dr["AVS_Password"].ToString(),
                BatchDescription = dr["Batch_Description"].ToString(),
                Branch = dr["Branch_Code"].ToString(),
                CardUpdateService = dr["Card_Update_Service"].ToString().Equals("Y"),
                CCPosting = new PaymentProcessing.Processors.ProcessorPostingInfo()
                {
                    InvoiceDescription = dr["CC_Invoice_Msg"].ToString(),
                    PaymentMethod = dr["CC_Payment_Method"].ToString()
                },
                FundingEnabled = dr["Funding_Enabled"].ToString().Equals("Y"),
                Id = (int)dr["Setup_Id"],
                LegacyPassword = dr["Legacy_Password"].ToString(),
                Login = dr["API_Login"].ToString(),
                MerchantId = dr["Merchant_Id"].ToString(),
                MerchantName = dr["Merchant_Name"].ToString(),
                Options = dr["Options"].ToString(),
                OrganizationId = dr["Organization_Id"].ToString(),
                PCIAPILoginId = dr["PCI_APILoginId"].ToString(),
                PCICompliant = dr["PCI_Compliant"].ToString().FirstOrDefault(),
                PCISecureKey = dr["PCI_SecureKey"].ToString(),
                ProviderName = dr["Provider_API"].ToString(),
                SecureKey = dr["API_Password"].ToString(),
                SendBranch = dr["Send_Branch"].ToString().Equals("Y"),
                TestService = dr["Test_Service"].ToString().Equals("Y"),
                TransmitterId = dr["Transmit_Id"].ToString(),
                UpdateServiceLastRun = dr["Update_Service_Last_Run"] as DateTime? ?? BaseExtensions.OAZeroDate,
            };
        }
    }
}
