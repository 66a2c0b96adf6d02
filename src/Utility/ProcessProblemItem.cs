/*
 * Describes one problem recorded during processing: its kind, a message that defaults to empty, an
 * optional exception and whether a SQL rollback took place.
 */
using System;

namespace PaymentProcessing.Utility
{
    public class ProcessProblemItem
    {
        /// <summary>
        /// IsNone is derived from Problem, so an item built with the parameterless constructor
        /// reports IsNone only if ProcessProblem's default value is None.
        /// </summary>
        public bool IsNone => Problem == ProcessProblem.None;
        public ProcessProblem Problem { get; set; }
        public string Message { get; set; } = "";
        public Exception Exception { get; set; }
        public bool SqlRollbackOccurred { get; set; }

        public ProcessProblemItem() { }

        public ProcessProblemItem(ProcessProblem problem, string message = "", Exception exception = null, bool sqlRollbackOccurred = false)
        {
            Problem = problem;
            Message = message;
            Exception = exception;
            SqlRollbackOccurred = sqlRollbackOccurred;
        }
    }
}
