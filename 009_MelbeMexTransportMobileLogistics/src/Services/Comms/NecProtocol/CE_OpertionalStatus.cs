/*
 * Carries a snapshot of the unit's state: ignition, motion, battery voltage, GPS antenna, alarm
 * and status bit masks, SIM card state and the IAP queue size. ToStream and Parse handle the
 * fields in the same order after the PrivatePacket header. Both bit masks use a variable-length
 * encoding made of 15-bit groups, handled by the two private helpers at the end of the class. The
 * Alarms and Statuses properties expand those masks into arrays of the named conditions through
 * IsAlarmSet and IsStatusSet.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol
{
  using System.Collections.Generic;
  using System.IO;
  using MelbeMex.Sys.IO.Nec;

  public class CE_OpertionalStatus : PrivatePacket
  {

    private int _ignitionState; // 0-3 no_info ignition_off status_unknown ignition_on

    public int IgnitionState
    {
      get { return _ignitionState; }
      set { _ignitionState = value; }
    }

    private int _motionState; // 0-2 not_moving moving status_unknown

    public int MotionState
    {
      get { return _motionState; }
      set { _motionState = value; }
    }

    private float _battery; // In volts

    public float Battery
    {
      get { return _battery; }
      set { _battery = value; }
    }

    private int _gpsAntenna; // 0-2 disconected connected status_unknown

    public int GpsAntenna
    {
      get { return _gpsAntenna; }
      set { _gpsAntenna = value; }
    }


    /// <summary>
    /// Bit mask of alarm conditions. IsAlarmSet and Alarms read it, and it goes on the wire through
    /// the more-flag group encoding.
    /// </summary>
    private uint _alarm;

    public uint Alarm
    {
      get { return _alarm; }
      set { _alarm = value; }
    }

    /// <summary>
    /// Bit mask of status conditions, decoded by IsStatusSet and Statuses and encoded like the
    /// alarm mask.
    /// </summary>
    private uint _status;

    public uint Status
    {
      get { return _status; }
      set { _status = value; }
    }

    private SimCardStatus _simCard;

    public SimCardStatus SimCard
    {
      get { return _simCard; }
      set { _simCard = value; }
    }

    private int _iapQueueSize;

    public int IapQueueSize
    {
      get { return _iapQueueSize; }
      set { _iapQueueSize = value; }
    }


    public CE_OpertionalStatus() : base((byte)97)
    {
    }

    /// <summary>
    /// The write order must match Parse exactly: four single bytes, the alarm groups, the status
    /// groups, the SIM byte, then a 16-bit queue size.
    /// </summary>
    public override void ToStream(Stream stream)
    {
      base.ToStream(stream);

      stream.WriteByte((byte)_ignitionState);
      stream.WriteByte((byte)_motionState);
      // The battery is sent in tenths of a volt within one byte. For example, 12.6 V becomes 126,
      // and Parse turns 126 back into 12.6. The cast to int truncates, so 12.68 V is sent as 126.
      var battery = (int)(_battery * 10.0f);
      stream.WriteByte((byte)battery);
      stream.WriteByte((byte)_gpsAntenna);

      // The uint masks are cast to int for the helper. The helper casts back to uint when testing,
      // so a value with the top bit set is not treated as negative.
      Write16BitBigEndianMoreFlag(stream, (int)_alarm);
      Write16BitBigEndianMoreFlag(stream, (int)_status);
      stream.WriteByte((byte)_simCard);
      // The queue size is narrowed to a short before it is written, so only its low 16 bits are
      // sent.
      WriteBigEndian(stream, (short)_iapQueueSize);
    }

    public override void Parse(byte[] data, ref int byteIndex)
    {
      base.Parse(data, ref byteIndex);

      _ignitionState = data[byteIndex++];
      _motionState = data[byteIndex++];
      // Divides by 10.0 to undo the tenths scaling applied in ToStream.
      _battery = (float)(data[byteIndex++] / 10.0);
      _gpsAntenna = data[byteIndex++];
      // One int is reused for both group reads. The helper clears it at the start of each call, so
      // the status read does not inherit alarm bits.
      int value = 0;
      Read16BitBigEndianMoreFlag(data, ref byteIndex, ref value);
      _alarm = (uint)value;
      Read16BitBigEndianMoreFlag(data, ref byteIndex, ref value);
      _status = (uint)value;
      _simCard = (SimCardStatus)data[byteIndex++];
      short sValue = 0;
      // The 16-bit queue size is read into a short and widened to int, which keeps its sign.
      ReadBigEndian(data, ref byteIndex, ref sValue);
      _iapQueueSize = sValue;
    }

    public override string ToString()
    {
      return string.Format("Operational status ignition:{0} motion:{1} battery:{2} gps:{3} alarm:{4} status:{5} simcard:{6} iapQ:{7}",
                           _ignitionState, _motionState, _battery, _gpsAntenna, _alarm, _status, _simCard, _iapQueueSize);
    }

    /// <summary>
    /// Get the list of active alarms
    /// </summary>
    public AlarmCondition[] Alarms
    {
      // Tests each of the ten known alarm flags in a fixed order and collects the ones that are
      // set. The result is an empty array when the mask is zero, and mask bits outside these flags
      // are not listed.
      get
      {
        var alarms = new List<AlarmCondition>();

        if (this.IsAlarmSet(AlarmCondition.AlarmAccessToData))
        {
          alarms.Add(AlarmCondition.AlarmAccessToData);
        }
        if (this.IsAlarmSet(AlarmCondition.AlarmAccessToSoftware))
        {
          alarms.Add(AlarmCondition.AlarmAccessToSoftware);
        }
        if (this.IsAlarmSet(AlarmCondition.AlarmCaseIntrustion))
        {
          alarms.Add(AlarmCondition.AlarmCaseIntrustion);
        }
        if (this.IsAlarmSet(AlarmCondition.AlarmExtnPwrDisc))
        {
          alarms.Add(AlarmCondition.AlarmExtnPwrDisc);
        }
        if (this.IsAlarmSet(AlarmCondition.AlarmExtnPwrDiscIgnOn))
        {
          alarms.Add(AlarmCondition.AlarmExtnPwrDiscIgnOn);
        }
        if (this.IsAlarmSet(AlarmCondition.AlarmGpsAntDisc))
        {
          alarms.Add(AlarmCondition.AlarmGpsAntDisc);
        }
        if (this.IsAlarmSet(AlarmCondition.AlarmIgnDisc))
        {
          alarms.Add(AlarmCondition.AlarmIgnDisc);
        }
        if (this.IsAlarmSet(AlarmCondition.AlarmMovementDisc))
        {
          alarms.Add(AlarmCondition.AlarmMovementDisc);
        }
        if (this.IsAlarmSet(AlarmCondition.AlarmMovementIgnOff))
        {
          alarms.Add(AlarmCondition.AlarmMovementIgnOff);
        }
        if (this.IsAlarmSet(AlarmCondition.AlarmMovementPwrDisc))
        {
          alarms.Add(AlarmCondition.AlarmMovementPwrDisc);
        }

        return alarms.ToArray();
      }
    }

    /// <summary>
    /// Get the list of active statuses
    /// </summary>
    public StatusCondition[] Statuses
    {
      // Works like Alarms over the five known status flags and returns an empty array when none of
      // them is set.
      get
      {
        var statuses = new List<StatusCondition>();

        if (this.IsStatusSet(StatusCondition.StatusIOExternalInput1))
        {
          statuses.Add(StatusCondition.StatusIOExternalInput1);
        }
        if (this.IsStatusSet(StatusCondition.StatusIOExternalInput2))
        {
          statuses.Add(StatusCondition.StatusIOExternalInput2);
        }
        if (this.IsStatusSet(StatusCondition.StatusIOExternalScreenPwrButton))
        {
          statuses.Add(StatusCondition.StatusIOExternalScreenPwrButton);
        }
        if (this.IsStatusSet(StatusCondition.StatusMovmentSensor))
        {
          statuses.Add(StatusCondition.StatusMovmentSensor);
        }
        if (this.IsStatusSet(StatusCondition.StatusVehicleSpeeding))
        {
          statuses.Add(StatusCondition.StatusVehicleSpeeding);
        }

        return statuses.ToArray();
      }
    }

    /// <summary>
    /// Use this function to test if a specific alarm condition is set
    /// </summary>
    /// <param name="alarm"></param>
    /// <returns></returns>
    public bool IsAlarmSet(AlarmCondition alarm)
    {
      // The AND with the flag's value is nonzero if any bit of that flag is present in the mask.
      return (_alarm & (uint)alarm) != 0;
    }

    /// <summary>
    /// Use this function to test if a specific status condition is set
    /// </summary>
    /// <param name="status"></param>
    /// <returns></returns>
    public bool IsStatusSet(StatusCondition status)
    {
      // Same test as IsAlarmSet, applied to the status mask.
      return (_status & (uint)status) != 0;
    }

    /// <summary>
    /// 15 bits per big-endian 16-bit group, lowest group first, the high bit set on every group
    /// but the last.
    /// </summary>
    private int Write16BitBigEndianMoreFlag(Stream stream, int value)
    {
      // Example for 0x12345: the value is above 0x7FFF, so the low 15 bits 0x2345 are sent with
      // the high bit set as 0xA345. The shift leaves 2, which is sent as 0x0002, and the loop
      // ends. Values up to 0x7FFF take one group. The return value is the total reported by
      // WriteBigEndian.
      int written = 0;
      while ((uint)value > 0x7FFF)
      {
        written += WriteBigEndian(stream, (ushort)((value & 0x7FFF) | 0x8000));
        value = (int)((uint)value >> 15);
      }
      return written + WriteBigEndian(stream, (ushort)value);
    }

    private void Read16BitBigEndianMoreFlag(byte[] data, ref int byteIndex, ref int value)
    {
      // Reverses the encoding above. Each group's low 15 bits are placed 15 bits higher than the
      // previous group's, and reading stops at the first group without the 0x8000 flag. With
      // 0xA345 then 0x0002, the result is 0x2345 | (2 << 15) = 0x12345.
      value = 0;
      ushort group = 0;
      for (int shift = 0; ; shift += 15)
      {
        ReadBigEndian(data, ref byteIndex, ref group);
        value |= (group & 0x7FFF) << shift;
        if ((group & 0x8000) == 0)
          break;
      }
    }

  }
}
