using PaymentProcessing.Data.Processors;
using Xunit;

namespace PaymentProcessing.Tests {
	public class SmokeTests {
		[Fact]
		public void UnknownAchIdHasNoTransaction() {
			using (var db = Seed.StandardCompany()) {
				Assert.Null(new ACHTransactionHandler(db.ConnectionString).GetTransaction(12345));
			}
		}
	}
}
