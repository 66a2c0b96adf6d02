using ComBase;
using PaymentProcessing.Data.Customers;
using PaymentProcessing.Data.PaymentCompanies;
using PaymentProcessing.Models.Miscellaneous;
using PaymentProcessing.Processors;
using System;

namespace PaymentProcessing.DataServices
{
    public interface IGeneralDataService
    {
        ApplicationSettings GetApplicationSettings();

        /// <summary>
        /// Reports whether the new payment processing path is switched on.
        /// </summary>
        bool UseNewPaymentProcessing();

        /// <summary>
        /// Checks whether the accounting period that contains the date is open for this user.
        /// </summary>
        bool IsAccountingPeriodOpen(DateTime date, int userId);

        /// <summary>
        /// To get information about the Access rights of a user
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="userAccessRightIndex">An indexed id that refers to a user permission code</param>
        /// <returns></returns>
        bool GetUserAccessRight(int userId, int userAccessRightIndex);
    }
}
