/*
 * Opens, closes and reopens general ledger accounting periods and reads their status. Each call
 * opens its own SqlConnection from the stored connection string. A period is found either by id or
 * by a date that falls between its start and end dates. Status comes back as a one-character code
 * cast to AccountingPeriodStatus, with 'U' when no period matches. PostingEnabled ties these
 * together: it looks up the status for a date and, for a future or closed period, finds the
 * period's id and opens or reopens it before reporting that posting is allowed. Except inside
 * PostingEnabled, database exceptions reach the caller.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using PaymentProcessing.Processors.Exceptions;

namespace PaymentProcessing.Data.GeneralLedger
{

	public class AccountPeriodHandler
	{
		private readonly string _ConnectionString;
		private readonly string _SedonaUser;

		public AccountPeriodHandler(string connectionString, string sedonaUser)
		{
			_ConnectionString = connectionString;
			_SedonaUser = sedonaUser;
		}

		public void OpenAccountingPeriod(int id, DateTime? effective = null)
		{
			using (var conn = new SqlConnection(_ConnectionString))
			{
				using (var oCmd = new SqlCommand("dbo.Accounting_Period_Open", conn))
				{
					oCmd.CommandType = CommandType.StoredProcedure;
					// A timeout of 0 lets the procedure run with no time limit.
					oCmd.CommandTimeout = 0;

					oCmd.Parameters.AddWithValue("@acct_period_id", id);
					// With no effective date, today's date with no time part is used.
					oCmd.Parameters.AddWithValue("@open_date", effective ?? DateTime.Today.Date);
					// When no user was supplied, "SedonaEFT" is recorded as the acting user.
					oCmd.Parameters.AddWithValue("@user", _SedonaUser ?? "SedonaEFT");
					conn.Open();
					oCmd.ExecuteNonQuery();
				}
			}
		}

		public void CloseAccountingPeriod(int id, DateTime? effective = null)
		{
			using (var conn = new SqlConnection(_ConnectionString))
			{
				using (var oCmd = new SqlCommand("dbo.Accounting_Period_Close", conn))
				{
					oCmd.CommandType = CommandType.StoredProcedure;
					oCmd.CommandTimeout = 0;

					oCmd.Parameters.AddWithValue("@acct_period_id", id);
					oCmd.Parameters.AddWithValue("@close_date", effective ?? DateTime.Today.Date);
					oCmd.Parameters.AddWithValue("@user", _SedonaUser ?? "SedonaEFT");
					conn.Open();
					oCmd.ExecuteNonQuery();
				}
			}
		}

		public void ReopenAccountingPeriod(int id, DateTime? effective = null)
		{
			using (var conn = new SqlConnection(_ConnectionString))
			{
				using (var oCmd = new SqlCommand("dbo.Accounting_Period_ReOpen", conn))
				{
					oCmd.CommandType = CommandType.StoredProcedure;
					oCmd.CommandTimeout = 0;

					oCmd.Parameters.AddWithValue("@acct_period_id", id);
					oCmd.Parameters.AddWithValue("@open_date", effective ?? DateTime.Today.Date);
					oCmd.Parameters.AddWithValue("@user", _SedonaUser ?? "SedonaEFT");
					conn.Open();
					oCmd.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Uses the first column of the first row returned. If no period contains the date,
		/// ExecuteScalar yields null and the cast to int throws.
		/// </summary>
		public int FindAccountPeriodId(DateTime containedDate)
		{
			using (var conn = new SqlConnection(_ConnectionString))
			{
				using (var oCmd = new SqlCommand(
					"SELECT Accounting_Period_ID from dbo.GL_Accounting_Period WHERE Start_Date <= @effectiveDate " +
					"and End_Date >= @effectiveDate", conn))
				{
					oCmd.CommandType = CommandType.Text;
					oCmd.CommandTimeout = 0;
					oCmd.Parameters.AddWithValue("@effectiveDate", containedDate);
					conn.Open();
					return (int)oCmd.ExecuteScalar();
				}
			}
		}

		/// <summary>
		/// For example, a date whose period has status 'C' is looked up by id, reopened as of that
		/// date, and the method returns true. If the reopen throws, the error is mailed and false
		/// is returned. Status 'U' returns false without any lookup.
		/// </summary>
		public bool PostingEnabled(DateTime effective)
		{
			var status = GetPeriodStatus(effective);

			switch (status)
			{
				case AccountingPeriodStatus.Open:
				case AccountingPeriodStatus.Reopened:
					return true;

				case AccountingPeriodStatus.Unavailable:
					return false;

				default:
					// This lookup sits outside the try block, so a failure here propagates to the
					// caller.
					var periodId = FindAccountPeriodId(effective);
					try
					{
						if (status == AccountingPeriodStatus.Future)
						{
							OpenAccountingPeriod(periodId, effective);
							return true;
						}

						if (status == AccountingPeriodStatus.Closed)
						{
							ReopenAccountingPeriod(periodId, effective);
							return true;
						}
					}
					catch (Exception ex)
					{
						SedonaEftExceptions.TryEmailError(ex, string.Empty, false);
					}
					// Any status code other than future or closed also ends up here and yields
					// false.
					break;
			}

			return false;
		}

		public AccountingPeriodStatus GetPeriodStatus(int id)
		{
			AccountingPeriodStatus status;
			using (var conn = new SqlConnection(_ConnectionString))
			{
				// ISNULL turns a missing period or a null Status into 'U', so the output always
				// has a first character to read.
				using (var oCmd = new SqlCommand(
					"SET @Status = ISNULL((SELECT [Status] from dbo.GL_Accounting_Period WHERE Accounting_Period_ID = @acct_period_id), 'U');", conn))
				{
					oCmd.CommandType = CommandType.Text;
					oCmd.CommandTimeout = 0;
					oCmd.Parameters.AddWithValue("@acct_period_id", id);
					oCmd.Parameters.Add("@Status", SqlDbType.NVarChar, 1).Direction = ParameterDirection.Output;
					conn.Open();
					oCmd.ExecuteNonQuery();
					// The character is cast straight to the enum. A code outside the five members
					// still yields an enum value rather than an error.
					status = (AccountingPeriodStatus)oCmd.Parameters["@Status"].Value.ToString()[0];
				}
			}

			return status;
		}

		public AccountingPeriodStatus GetPeriodStatus(DateTime? effective = null)
		{
			AccountingPeriodStatus status;
			using (var conn = new SqlConnection(_ConnectionString))
			{
				using (var oCmd = new SqlCommand(
					"SET @Status = ISNULL((SELECT [Status] from dbo.GL_Accounting_Period WHERE Start_Date <= @EffectiveDate and End_Date >= @EffectiveDate), 'U');", conn))
				{
					oCmd.CommandType = CommandType.Text;
					oCmd.CommandTimeout = 0;
					oCmd.Parameters.AddWithValue("@EffectiveDate", effective ?? DateTime.Today.Date);
					oCmd.Parameters.Add("@Status", SqlDbType.NVarChar, 1).Direction = ParameterDirection.Output;
					conn.Open();
					oCmd.ExecuteNonQuery();
					status = (AccountingPeriodStatus)oCmd.Parameters["@Status"].Value.ToString()[0];
				}
			}

			return status;

		}

		public int FindCurrentFiscalYear()
		{
			int fiscalYear;
			using (var conn = new SqlConnection(_ConnectionString))
			{
				using (var oCmd = new SqlCommand("dbo.Accounting_Period_FiscalYear", conn))
				{
					oCmd.CommandType = CommandType.StoredProcedure;
					oCmd.CommandTimeout = 0;

					conn.Open();
					// The procedure's single scalar result is cast to int.
					fiscalYear = (int)oCmd.ExecuteScalar();
				}
			}

			return fiscalYear;
		}


		/// <summary>
		/// Member values are the single-character codes held in the Status column.
		/// </summary>
		public enum AccountingPeriodStatus
		{
			Future = 'F',
			Open = 'O',
			Closed = 'C',
			Reopened = 'R',
			Unavailable = 'U'
		}

	}
}
