/*
 * Base class that gives each data service one connection factory and the connection string it
 * uses. Every constructor sets both properties, either from a raw string, from an existing
 * factory, or from company and server details passed to a new SedonaConnectionFactory.
 */
namespace PaymentProcessing.DataServices
{
    using ComBase.SedonaOffice;

    using PaymentProcessing.Extensions;
    using PaymentProcessing.Processors.Exceptions;

    public abstract class DataService
    {
        internal ISedonaConnectionFactory Db { get; }

        internal string ConnectionString { get; }

        protected DataService(string connectionString)
        {
            // A null or empty string is rejected here, before any factory is created.
            if (connectionString.IsNullOrEmpty())
            {
                throw new SedonaEftException("Usage: Passed connection string is null or empty.");
            }

            ConnectionString = connectionString;

            Db = new SedonaConnectionFactory(connectionString);
        }

        protected DataService(ISedonaConnectionFactory db)
        {
            // The string is taken from the supplied factory so that both properties describe the
            // same connection.
            ConnectionString = db.ConnectionString;
            Db = db;
        }

        protected DataService(int companyId, string companyName, string serverName, string databaseName, string documentServerName, string applicationName)
        {
            Db = new SedonaConnectionFactory(companyId, companyName, serverName, databaseName, documentServerName, applicationName);
            ConnectionString = Db.ConnectionString;
        }
    }
}
