/*
 * Checks whether the accounting period covering the current local time is open for a given user,
 * by building a GeneralDataService over the supplied connection factory. It can also show a modal
 * OK box with an exclamation icon, whose text and caption come from resources.
 */
using PaymentProcessing.DataServices;
using PaymentProcessing.Properties;
using System;
using System.Windows;// ReSharper disable ArrangeMethodOrOperatorBody

namespace PaymentProcessing.Utility
{
    public static class AccountingPeriodHelper
    {
        public static bool IsAccountingPeriodOpen(ComBase.QualelixOffice.IQualelixConnectionFactory db, int userId)
        {
            var aps = new GeneralDataService(db);
            // DateTime.Now is the machine's local clock, so the answer depends on when the call
            // runs, and callers cannot test another date through this helper.
            return aps.IsAccountingPeriodOpen(DateTime.Now, userId);
        }

        public static void ShowAccountingPeriodClosedMessage()
        {
            System.Windows.Forms.MessageBox.Show(Resources.AccountingPeriodClosedMessage,
                Resources.AccountingPeriodClosedCaption,
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Exclamation);
        }
    }
}
