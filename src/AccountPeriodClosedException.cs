/*
 * Exception raised when the applicable accounting period is not open; it offers the three standard
 * exception constructors.
 */
namespace PaymentProcessing
{
  using System;

  internal class AccountPeriodClosedException : Exception
  {
    /// <summary>
    /// The parameterless form supplies this fixed message.
    /// </summary>
    public AccountPeriodClosedException() : base("The applicable accounting period is not open.")
    {
    }

    public AccountPeriodClosedException(string message) : base(message)
    {
    }

    public AccountPeriodClosedException(string message, Exception inner) : base(message, inner)
    {
    }
  }
}
