/*
 * Records reconciliation runs for payment companies through stored procedures. CreateReconRecord
 * inserts a run and returns its id from an output parameter. UpdateReconStartTime and
 * UpdateReconStatus later update that run by the same id. GetLastReconTime reads the most recent
 * reconciliation time. No exceptions are caught here, so database errors reach the caller.
 */
using System;
using System.Data;
using ComBase.Data;
using ComBase.SedonaOffice;

namespace PaymentProcessing.Data.PaymentCompanies
{
	public class DataService : IDataService
	{
		private readonly ISedonaConnectionFactory _db;

		public DataService(ISedonaConnectionFactory db)
		{
			_db = db;
		}

		public void UpdateReconStartTime(int id, DateTime? endTime, DateTime startTime)
		{
			using (var query = _db.CreateQuery("SEFT_UpdateReconStartTime", CommandType.StoredProcedure))
			{
				query.AddParameter("@reconcileId", id, DbType.Int32);
				// With no end time, @transEndTime is not sent at all, so the procedure's own
				// handling of a missing parameter applies.
				if (endTime.HasValue)
				{
					query.AddParameter("@transEndTime", endTime.Value, DbType.DateTime);
				}
				query.AddParameter("@reconStartTime", startTime, DbType.DateTime);
				query.ExecuteVoid();
			}
		}

		public void UpdateReconStatus(int id, DateTime endTime, bool status, string reason)
		{
			using (var query = _db.CreateQuery("SEFT_UpdateReconStatus", CommandType.StoredProcedure))
			{
				query.AddParameter("@reconcileId", id, DbType.Int32);
				query.AddParameter("@reconEndTime", endTime, DbType.DateTime);
				query.AddParameter("@status", status, DbType.Boolean);
				query.AddParameter("@reason", reason, DbType.String);
				query.ExecuteVoid();
			}
		}

		public int CreateReconRecord(int paymentCompanyId, DateTime startTime, DateTime endTime, DateTime reconStartTime)
		{
			int id;
			using (var query = _db.CreateQuery("SEFT_CreateReconRecord", CommandType.StoredProcedure))
			{
				query.AddParameter("@paymentCompanyId", paymentCompanyId, DbType.Int32);
				query.AddParameter("@transStartTime", startTime, DbType.DateTime);
				query.AddParameter("@transEndTime", endTime, DbType.DateTime);
				query.AddParameter("@reconStartTime", reconStartTime, DbType.DateTime);
				// The new run's id is read back from this output parameter after the procedure
				// executes.
				var param = query.AddParameter("@reconcileId", 0, DbType.Int32, ParameterDirection.Output);
				query.ExecuteVoid();
				id = Convert.ToInt32(param.Value);
			}
			return id;
		}
		public DateTime? GetLastReconTime()
		{
			using (var query = _db.CreateQuery("SEFT_GetLastReconciliationTime", CommandType.StoredProcedure))
			{
				var param = query.AddParameter("@lastReconciliationTime", null, DbType.DateTime, ParameterDirection.Output);
				query.ExecuteVoid();
				// A DBNull output means no time was returned and maps to null.
				if (param.Value != DBNull.Value)
				{
					return Convert.ToDateTime(param.Value);
				}
				else
                    return null;
			}
		}

    }
}
