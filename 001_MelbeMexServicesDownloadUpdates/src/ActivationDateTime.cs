using System;


namespace MelbeMex.Services.DownloadUpdates
{
  public enum ActivationTrigger
  {
    NextLogOffAfter = 0,
    ImmediatelyAfter = 1,
    Immediately = 2,
  };

  /// <summary>
  /// Packs a minute-resolution date and a trigger into 32 bits. The fields are year-2000 in 8 bits,
  /// month-1 in 4, day-1 in 5, hour in 5, minute in 6, and the trigger in the low 4.
  /// </summary>
  public struct ActivationDateTime
  {
    public ActivationTrigger Trigger;
    public DateTime DateTime;


    #region Conversion Operators

    public static implicit operator ActivationDateTime(UInt32 activationDateTime)
    {
      int c = 0;
      ActivationDateTime value;
      value.Trigger = 0;
      value.DateTime = DecompressDateTime(activationDateTime, out c);
      value.Trigger = (ActivationTrigger)c;
      return value;

    }

    public static implicit operator UInt32(ActivationDateTime value)
    {
      return (UInt32)(CompressDateTime(value.DateTime, (int)value.Trigger));
    }

    #endregion
    private static DateTime DecompressDateTime(UInt32 dateTimeBits, out int custom)
    {
      short year = (short)((dateTimeBits & 0xff000000) >> 24);// 0 + 2000.. 255+2000
      short month = (short)((dateTimeBits & 0x00F00000) >> 20); // 0 to 15
      short day = (short)((dateTimeBits & 0x000F8000) >> 15); // 0 to 31
      short hour = (short)((dateTimeBits & 0x00007c00) >> 10);// 0 to 31
      short minute = (short)((dateTimeBits & 0x000003f0) >> 4);// 0 to 63
      custom = (int)(dateTimeBits & 0x0000000f);

      // Throws ArgumentOutOfRangeException for fields the calendar rejects, such as month bits 12
      // to 15. Seconds are always zero.
      return new DateTime(year + 2000, month + 1, day + 1, hour, minute, 0);
    }

    private static int CompressDateTime(DateTime dateTime, int custom)
    {
      // For example, minute 30 packs as 30<<4 = 0x1E0.
      return ((dateTime.Year - 2000) << 24) | ((dateTime.Month - 1) << 20) | ((dateTime.Day - 1) << 15) | (dateTime.Hour << 10) | (dateTime.Minute << 4) | (custom & 0xf);
    }

  }
}
