using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using PaymentProcessing.Models.Processors;
using PaymentProcessing.Processors;
using PaymentProcessing.Processors.Forte;
using PaymentProcessing.Processors.IntegraPay;

namespace PaymentProcessing.Data.Processors
{
    /// <summary>
    /// Reads the merchant setup (the company's payment gateway accounts) and makes a merchant's
    /// payment processor.
    /// </summary>
    public class MerchantHandler
    {
        private readonly string _connectionString;

        public MerchantHandler(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Null when no active merchant has the id.
        /// </summary>
        public MerchantInfo Fetch(string merchantId)
        {
            var merchants = Read("dbo.SEFT_Get_MerchantSetup", "@Merchant_Id", merchantId);
            return merchants.Count > 0 ? merchants[0] : null;
        }

        /// <summary>
        /// The merchant of the customer's branch, or null when the branch has none.
        /// </summary>
        public MerchantInfo FetchMerchantInfoForCustomer(string customerNumber)
        {
            var merchants = Read("dbo.SEFT_Get_MerchantSetupForCustomer", "@Customer_Number", customerNumber);
            return merchants.Count > 0 ? merchants[0] : null;
        }

        public IList<MerchantInfo> GetAllMerchants()
        {
            return Read("dbo.SEFT_Get_MerchantSetups", null, null);
        }

        /// <summary>
        /// Saves the card update service's last run of the merchant.
        /// </summary>
        public void Update(MerchantInfo info)
        {
            using (var cn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand("dbo.SEFT_Upd_MerchantServiceLastRun", cn))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@Merchant_Id", info.MerchantId);
                cmd.Parameters.AddWithValue("@Update_Service_Last_Run", info.UpdateServiceLastRun);

                cn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The processor of the merchant's Provider_API: Forte or IntegraPay; null for any other
        /// provider or no merchant. The processors keep nothing in the company database, so the
        /// connection string is not used.
        /// </summary>
        public static PaymentProcessor CreateProcessor(MerchantInfo info, string connectionString)
        {
            switch (info?.GetProcessorType())
            {
                case ProcessorType.Forte:
                    return new ForteProcessor(info);
                case ProcessorType.IntegraPay:
                    return new IntegraPayProcessor(info);
                default:
                    return null;
            }
        }

        private IList<MerchantInfo> Read(string procedure, string parameterName, string value)
        {
            var table = new DataTable();

            using (var cn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand(procedure, cn))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                if (parameterName != null)
                {
                    cmd.Parameters.AddWithValue(parameterName, value);
                }

                cn.Open();
                using (var reader = cmd.ExecuteReader())
                {
                    table.Load(reader);
                }
            }

            var merchants = new List<MerchantInfo>();
            foreach (DataRow row in table.Rows)
            {
                merchants.Add(MerchantInfo.MerchantInfoFromDataRow(row));
            }

            return merchants;
        }
    }
}
