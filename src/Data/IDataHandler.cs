/*
 * Refresh, add, update and delete contract for IDataItem types; the in modifier lets a handler for
 * a base type also serve derived types.
 */
using System.Data.SqlClient;

namespace PaymentProcessing.Data
{
    public interface IDataHandler<in T> where T : IDataItem
    {
        void Refresh(T item);

        int Add(T item);

        void Update(T item);

        void Delete(T item);
    }
}
