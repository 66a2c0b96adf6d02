/*
 * Reads general ledger accounts and category codes through stored procedures and maps each row to
 * a model object. Both public methods catch any exception, pass it to the error mailer and return
 * null instead of throwing, so callers must tell null (failure) apart from an empty list (no
 * rows). GetGLAccounts hands its row mapping to ReadGLAccounts.
 */
using System.Collections.Generic;
using System.Data;
using ComBase.Data;
using ComBase.SedonaOffice;
using PaymentProcessing.Models.GeneralLedger;
using PaymentProcessing.Models;
using PaymentProcessing.Processors.Exceptions;

namespace PaymentProcessing.Data.GeneralLedger
{
	public class AccountHandler
	{
		private readonly ISedonaConnectionFactory _db;

		public AccountHandler(ISedonaConnectionFactory db)
		{
			_db = db;
		}

		public IList<Account> GetGLAccounts()
		{
			try
			{
				using (var query = _db.CreateQuery("SEFT_Get_GLAccounts", CommandType.StoredProcedure))
				using (var reader = query.ExecuteReader())
					return ReadGLAccounts(reader);
			}
			catch (System.Exception ex)
			{
				SedonaEftExceptions.TryEmailError(ex, string.Empty, false);
			}

			return null;
		}

		public IList<LookupItem> GetCategoryCodes(bool includeInactive = false)
		{
			try
			{
				using (var query = _db.CreateQuery("SEFT_Get_CategoryCodes", CommandType.StoredProcedure))
				{
					// The flag goes to the procedure as the string produced by AsNorY, not as a
					// boolean.
					query.AddParameter("IncludeInactive", includeInactive.AsNorY(), DbType.String);
					using (var reader = query.ExecuteReader())
					{
						var list = new List<LookupItem>();
						while (reader.Read())
						{
							// A null Category_Id becomes 1 and missing text columns become empty
							// strings.
							list.Add(new LookupItem()
								{
									Id = reader.ReadInt("Category_Id") ?? 1,
									Code = reader.ReadString("Category_Code", string.Empty),
									Description = reader.ReadString("Description", string.Empty)
								});
						}

						return list;
					}
				}

			}
			catch (System.Exception ex)
			{
				SedonaEftExceptions.TryEmailError(ex, string.Empty, false);
			}

			return null;

		}

		/// <summary>
		/// Reads until the reader is exhausted and returns an empty list when there are no rows. A
		/// null Account_Id becomes 0.
		/// </summary>
		private static IList<Account> ReadGLAccounts(IDataReader reader)
		{
			IList<Account> categories = new List<Account>();
			while (reader.Read())
			{
				var account = new Account();
				account.Id = reader.ReadInt("Account_Id") ?? 0;
				account.Code = reader.ReadString("Account_Code", string.Empty);
				account.Description = reader.ReadString("Description", string.Empty);
				account.AccountType = reader.ReadString("Account_Type_Code", string.Empty);

				categories.Add(account);
			}
			return categories;
		}


	}
}
