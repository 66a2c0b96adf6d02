/*
 * Collects the outcome of a processing step: a Completed flag that starts true and a list of
 * problem items that callers append one at a time, in bulk, or only when the item is not None.
 * Counts and checks read that list, ToString renders it as numbered text, and TryEmailError
 * forwards the items that carry exceptions.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PaymentProcessing.Processors;
using PaymentProcessing.Processors.Exceptions;

namespace PaymentProcessing.Utility
{
    public class ProcessResult
    {
        // ReSharper disable once UnusedAutoPropertyAccessor.Global
        public TransactionResult TransactionResult { get; set; }
        public bool Completed { get; set; } = true;
        public List<ProcessProblemItem> Problems { get; set; } = new List<ProcessProblemItem>();
        public CodeSection CodeSection { get; set; }

        /// <summary>
        /// Counts only entries whose Problem is not None, so None items stored by AddProblem or
        /// ComposeProblems are ignored by HasProblems, and an empty list gives 0.
        /// </summary>
        public int ProblemCount => Problems.Count(x => x.Problem != ProcessProblem.None);
        public bool HasProblems => ProblemCount > 0;

        public ProcessResult() { }

        public ProcessResult(bool completed, ProcessProblemItem problem)
        {
            // The item is added without any check, so passing a None item leaves HasProblems
            // false.
            Completed = completed;
            Problems.Add(problem);
        }

        public void AddProblem(ProcessProblemItem problemItem, bool setCompletedToFalse = false)
        {
            Problems.Add(problemItem);
            // These methods only ever lower Completed and never raise it, so one failing step
            // marks the whole result incomplete.
            if (setCompletedToFalse)
                Completed = false;
        }

        public void AddProblem(ProcessProblem problem, string message, bool setCompletedToFalse = false,
            System.Exception exception = null, bool sqlRollbackOccurred = false)
        {
            var problemItem = new ProcessProblemItem(problem, message, exception, sqlRollbackOccurred);
            Problems.Add(problemItem);
            if (setCompletedToFalse)
                Completed = false;
        }

        public void AddIfBad(ProcessProblemItem problemItem, bool setCompletedToFalse)
        {
            if (problemItem.Problem == ProcessProblem.None) return;
            AddProblem(problemItem, setCompletedToFalse);
        }

        public bool IncludesProblem(ProcessProblem problem)
        {
            return Problems.Where(x => x.Problem == problem).Any();
        }

        public void ComposeProblems(IEnumerable<ProcessProblemItem> problems, bool setCompletedToFalse = false)
        {
            foreach (var problemItem in problems)
                Problems.Add(problemItem);
            if (setCompletedToFalse)
                Completed = false;
        }

        public override string ToString()
        {
            var msg = new StringBuilder(4000);
            int i = 1;
            foreach (var problem in Problems)
            {
                // For example, two problems render as "1) X: msg" followed directly by "2) Y: msg"
                // with no separator between entries, and a null Message becomes a single space.
                msg.Append(i.ToString() + ") ");
                msg.Append(problem.Problem.ToString() + ": ");
                msg.Append((problem.Message ?? " "));
                if (problem.Exception != null)
                {
                    msg.Append(problem.Exception.Message + "  Stack: ");
                    msg.Append(problem.Exception.StackTrace);
                }
                i++;
            }
            return msg.ToString();
        }

        public static void TryEmailError(ProcessResult result)
        {
            var itemsToSend = result.Problems.Where(x => x.Exception != null).ToList();
            // Sending stops after the first ten items that carry an exception; with 14 such items,
            // max is 10 and items 11 to 14 are never passed on.
            var max = (itemsToSend.Count > 10) ? 10 : itemsToSend.Count;
            for (var i = 0; i < max; i++)
                QualelixEftExceptions.TryEmailError(itemsToSend[i].Exception, itemsToSend[i].Message, false);
        }
    }
}
