/*
 * Settings holder with settable properties and built-in defaults, so only values that differ need
 * assigning.
 */
namespace PaymentProcessing
{
  using System;

  public class ConfigOptions
  {
    public int ConfigMinutesAfterTheHour { get; set; }
    public int HourlyIncrement { get; set; } = 1;
    /// <summary>
    /// Starts at -1, whereas ConfigMinutesAfterTheHour starts at 0.
    /// </summary>
    public int MinutesAfterTheHour { get; set; } = -1;
    public int MinimumRetrievalHours { get; set; } = 2;
    public int MaximumRetrievalDays { get; set; } = 14;
    public int StartHour { get; set; }

    /// <summary>
    /// Null unless assigned.
    /// </summary>
    public TimeZoneInfo TransactionTimeZone { get; set; }

    public bool OnceADay { get; set; }
  }
}
