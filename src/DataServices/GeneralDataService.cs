/*
 * Reads application-wide settings and answers yes/no questions about features, accounting periods
 * and user rights. Each query goes through the inherited Db factory. Most of these methods turn a
 * missing row or any exception into a default result, either empty settings or false, so callers
 * always get a value. Accounting-period checks with status "R" pass control to GetUserAccessRight,
 * which asks a stored procedure whether the user may post into a reopened period.
 */
namespace PaymentProcessing.DataServices
{
    using System;
    using System.Data;

    using ComBase.SedonaOffice;

    using PaymentProcessing.Data.GeneralLedger;
    using PaymentProcessing.Extensions;
    using PaymentProcessing.Models.Miscellaneous;
    using PaymentProcessing.Processors.Exceptions;

    public class GeneralDataService : DataService, IGeneralDataService
    {
        public GeneralDataService(string connectionString)
            : base(connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new ArgumentNullException(nameof(connectionString));
            }
        }

        public GeneralDataService(ISedonaConnectionFactory db)
            : base(db)
        {
            if (db == null)
            {
                throw new ArgumentNullException(nameof(db));
            }
        }

        public GeneralDataService(int companyId, string companyName, string serverName, string databaseName, string documentServerName, string applicationName)
            : base(companyId, companyName, serverName, databaseName, documentServerName, applicationName)
        {
        }

        public ApplicationSettings GetApplicationSettings()
        {
            try
            {
                using (var query = Db.CreateQuery("SEFT_Application_Settings_Get", CommandType.StoredProcedure))
                {
                    using (var dataReader = query.ExecuteReader())
                    {
                        // Only the first returned row is used; with no row, a blank
                        // ApplicationSettings is returned.
                        if (dataReader.Read())
                        {
                            return new ApplicationSettings { AutomateSubmitTransactions = dataReader.ReadBool("Automate_Submit_Trans").GetValueOrDefault(), 
                                AutomatePostTransactions = false, 
                                AutomatePreviouslyFundedPostTransactions = false, 
                                LastModifiedUserCode = dataReader.ReadString("LastUpdatedUserCode", "N"), 
                                AuthorizeLiveService = dataReader.ReadBool("Authorize_Live_Service").GetValueOrDefault(),
                                AuthorizationCompanyId = dataReader.ReadInt("Authorize_Company_Id").GetValueOrDefault() };
                        }
                        return new ApplicationSettings();
                    }
                }
            }
            catch (Exception)
            {
                // Any failure also yields blank settings, so a database error looks the same as
                // having no settings row.
                return new ApplicationSettings();
            }
           
        }

        public bool UseNewPaymentProcessing()
        {
            try
            {
                using (var query = Db.CreateQuery("select Use_EFT_API from SS_Setup_Modules"))
                {
                    using (var dataReader = query.ExecuteReader())
                    {
                        // True only when a first row exists and Use_EFT_API is exactly "Y";
                        // lowercase "y", a missing row or an exception all give false.
                        return dataReader.Read() && dataReader.ReadString("Use_EFT_API", "") == "Y";
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }
            return false;
        }

        public bool CheckCompanyAccountingPeriod()
        {
            // Posting is checked for today's date; the second argument to the handler is passed as
            // null.
            var handler = new AccountPeriodHandler(Db.ConnectionString, null);

            return handler.PostingEnabled(DateTime.Today);
        }

        public bool IsAccountingPeriodOpen(DateTime date, int userId)
        {
            try
            {
                // Finds the period whose start and end dates enclose the given date. If none
                // matches, the method falls through and returns false.
                using (var query = Db.CreateQuery("select Status from GL_Accounting_Period where Start_Date <= @d and End_Date >= @d"))
                {
                    // The time part is dropped, so 15:30 on a period's last day still matches an
                    // End_Date stored as midnight of that day.
                    query.AddParameter("@d", date.Date, DbType.DateTime);

                    using (var dr = query.ExecuteReader())
                    {
                        if (dr.Read())
                        {
                            // "O" is open; "R" is allowed only for users holding the access right
                            // whose index comes from the resources. Any other value, including the
                            // "C" fallback, counts as closed.
                            switch (dr.ReadString("Status", "C"))
                            {
                                case "O":
                                    return true;
                                case "R":
                                    return GetUserAccessRight(userId, int.Parse(Properties.Resources.UserAccessReopenedPeriod));
                                default:
                                    return false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are emailed and the method then returns false, treating the period as
                // closed.
                SedonaEftExceptions.TryEmailError(ex);
            }
            return false;
        }

        public bool GetUserAccessRight(int userId, int userAccessRightIndex)
        {
            bool result;

            try
            {
                using (var query = Db.CreateQuery("CS_TP_UserAccessRight", CommandType.StoredProcedure))
                {
                    query.AddParameter("@userId", userId, DbType.Int32);
                    query.AddParameter("@accessIndex", userAccessRightIndex, DbType.Int32);
                    query.AddParameter("@hasAccess", false, DbType.Byte, ParameterDirection.Output);
                    query.ExecuteScalar();
                    // Access is granted only when the procedure's return value equals 1.
                    result = query.Result.ReturnValue == 1;
                }
            }
            catch (Exception ex)
            {
                // Any failure is emailed and reported as no access.
                SedonaEftExceptions.TryEmailError(ex);
                return false;
            }

            return result;
        }
    }
}
