// Stands in for the same outside connection factory under its other name.
using ComBase.SedonaOffice;

namespace ComBase.QualelixOffice {
	public interface IQualelixConnectionFactory : ISedonaConnectionFactory {
	}

	public class QualelixConnectionFactory : SedonaConnectionFactory, IQualelixConnectionFactory {
		public QualelixConnectionFactory(int companyId, string companyName, string serverName, string databaseName, string documentServerName, string applicationName = null)
			: base(companyId, companyName, serverName, databaseName, documentServerName, applicationName) {
		}
	}
}
