/*
 * Stores, changes, removes and reads deposit records through stored procedures, and also records a
 * deposit in a register through a further procedure. Each method opens its own connection from the
 * string given to the constructor, runs one command that may wait without a time limit, and
 * disposes both, so no transaction spans two calls. Add writes the new id back into the deposit,
 * and Update, Delete and GetDetails then use that id to find the row. The one-argument RegisterAdd
 * resolves a default branch before handing over to the three-argument overload.
 */
namespace PaymentProcessing.Data.Deposits
{
    using System.Data;
    using System.Data.SqlClient;
    using Extensions;
    using Models.Deposits;

    public class DepositHandler
    {
        /// <summary>
        /// Connection string kept for the handler's lifetime; every call builds a new connection
        /// from it.
        /// </summary>
        private readonly string _ConnectionString;

        public DepositHandler(string connectionString)
        {
            _ConnectionString = connectionString;
        }

        /// <summary>
        /// Inserts the deposit, reads the id the procedure returns through an output parameter,
        /// stores that id on the item and also returns it.
        /// </summary>
        public int Add(Deposit item)
        {
            using (var connection = new SqlConnection(_ConnectionString))
                using (var command = new SqlCommand("dbo.Deposit_ADD", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    // A timeout of zero lets the command wait without limit rather than stopping
                    // at the default thirty seconds.
                    command.CommandTimeout = 0;

                    command.Parameters.AddWithValue("@description", item.Description);
                    command.Parameters.AddWithValue("@bank_account_code", item.BankAccount);
                    command.Parameters.AddWithValue("@deposit_date", item.DepositDate);
                    command.Parameters.AddWithValue("@amount", item.Amount);
                    command.Parameters.AddWithValue("@items", item.Items);
                    // The boolean flag is sent after conversion by ToYN, as are the other boolean
                    // flags in these handlers.
                    command.Parameters.AddWithValue("@reconciled", item.Reconciled.ToYN());

                    // Output parameter that receives the new deposit id; its value can be read
                    // only after ExecuteNonQuery has run.
                    command.Parameters.Add("@deposit_id", SqlDbType.Int).Direction = ParameterDirection.Output;

                    connection.Open();
                    command.ExecuteNonQuery();

                    item.Id = (int) command.Parameters["@deposit_id"].Value;
                }

            return item.Id;
        }

        public void Update(Deposit item)
        {
            // Ids of zero or below are skipped silently: no connection is opened and no error is
            // raised.
            if (item.Id > 0)
            {
                using (var connection = new SqlConnection(_ConnectionString))
                    using (var command = new SqlCommand("dbo.Deposit_UPD", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.CommandTimeout = 0;

                        command.Parameters.AddWithValue("@deposit_id", item.Id);
                        command.Parameters.AddWithValue("@description", item.Description);
                        command.Parameters.AddWithValue("@bank_account_code", item.BankAccount);
                        command.Parameters.AddWithValue("@deposit_date", item.DepositDate);
                        command.Parameters.AddWithValue("@amount", item.Amount);
                        command.Parameters.AddWithValue("@items", item.Items);
                        command.Parameters.AddWithValue("@reconciled", item.Reconciled.ToYN());

                        connection.Open();
                        command.ExecuteNonQuery();
                    }
            }
        }

        public void Delete(Deposit item)
        {
            // Same guard as Update: a non-positive id returns without touching the database.
            if (item.Id > 0)
            {
                using (var connection = new SqlConnection(_ConnectionString))
                    using (var command = new SqlCommand("dbo.Deposit_DEL", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.CommandTimeout = 0;

                        command.Parameters.AddWithValue("@deposit_id", item.Id);

                        connection.Open();
                        command.ExecuteNonQuery();
                    }
            }
        }

        /// <summary>
        /// Reads the stored deposit with the item's id back into the item, its item count and
        /// amount as the item's summary; an id with no deposit leaves the item as it is.
        /// </summary>
        public void GetDetails(Deposit item)
        {
            using (var connection = new SqlConnection(_ConnectionString))
                using (var command = new SqlCommand("dbo.Deposit_Get", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandTimeout = 0;

                    command.Parameters.AddWithValue("@deposit_id", item.Id);

                    connection.Open();
                    // SingleRow tells the provider that only one row is wanted, so at most the
                    // first returned row is read.
                    using (var reader = command.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        if (reader.Read())
                        {
                            item.Description = reader.ReadString("Description");
                            item.BankAccount = reader.ReadString("Bank_Account_Code");
                            // A missing date becomes the default value of its type, and a missing
                            // item count or amount below becomes zero, so a partly null row still
                            // fills the item.
                            item.DepositDate = reader.ReadDate("Deposit_Date") ?? default;
                            item.Reconciled = reader.GetYN("Reconciled");
                            item.DespositSummary = new DepositSummary
                            {
                                Items = reader.ReadInt("Items") ?? 0,
                                Amount = reader.ReadDecimal("Amount") ?? 0
                            };
                        }
                    }
                }
        }

        public void RegisterAdd(Deposit item)
        {
            // Looks up the default branch with the same connection string; a null branch or a null
            // code falls back to "N/A", and the deposit is registered as a single deposit.
            var defaultBranch = Branches.BranchHandler.GetDefaultBranch(_ConnectionString);

            RegisterAdd(item, defaultBranch?.Code ?? "N/A", true);
        }

        /// <summary>
        /// Records the deposit in the register with the given branch code and single-deposit flag;
        /// it sends item.Id as it stands, and Add is the method here that sets that id from the
        /// database.
        /// </summary>
        public void RegisterAdd(Deposit item, string branchCode, bool singleDeposit)
        {
            using (var connection = new SqlConnection(_ConnectionString))
                using (var command = new SqlCommand("dbo.Deposit_Register_Add", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandTimeout = 0;

                    command.Parameters.AddWithValue("@deposit_id", item.Id);
                    command.Parameters.AddWithValue("@description", item.Description);
                    command.Parameters.AddWithValue("@deposit_date", item.DepositDate);
                    command.Parameters.AddWithValue("@amount", item.Amount);
                    command.Parameters.AddWithValue("@branch_code", branchCode);
                    command.Parameters.AddWithValue("@single_deposit", singleDeposit.ToYN());

                    connection.Open();
                    command.ExecuteNonQuery();
                }
        }
    }
}
