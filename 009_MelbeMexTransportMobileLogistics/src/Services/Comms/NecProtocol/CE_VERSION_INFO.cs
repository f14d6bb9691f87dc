/*
 * Carries three software revision numbers, indexed by OneVersionIndex, after the BaseStructData
 * header. Parse and ToStream walk the revision array in index order, reading or writing each
 * Revision with the big-endian helpers. Equals compares the entries one by one by index.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol
{
  using System.IO;

  public class CE_VERSION_INFO : BaseStructData
  {
    public enum OneVersionIndex
    {
      NEC = 0,
      WinCE = 1,
      M16 = 2,
      Count = 3
    }
    public struct OneVersion
    {
      public uint Revision;
      public override string ToString()
      {
        return string.Format("{0}", Revision);
      }

      public bool Equals(OneVersion compare)
      {
        if (Revision != compare.Revision)
        {
          return false;
        }
        return true;
      }
    };

    /// <summary>
    /// Sized by OneVersionIndex.Count, so it holds three entries by default. The Software setter
    /// can replace it with an array of another length.
    /// </summary>
    OneVersion[] _software = new OneVersion[(int)OneVersionIndex.Count];

    public CE_VERSION_INFO() : base(CEPrivateMessageType.CE_VERSION_INFO)
    {

    }

    protected CE_VERSION_INFO(CEPrivateMessageType messageType) : base(messageType)
    {
    }

    public OneVersion[] Software
    {
      set { _software = value; }
    }

    public OneVersion GetSoftware(OneVersionIndex index)
    {
      return _software[(int)index];
    }

    public override void Parse(byte[] data, ref int byteIndex)
    {
      base.Parse(data, ref byteIndex);

      // The loop runs over the current array length, so the number of revisions read or written
      // follows whatever array Software last set.
      for (var i = 0; i < _software.Length; ++i)
      {
        ReadBigEndian(data, ref byteIndex, ref _software[i].Revision);
      }
    }

    public override void ToStream(Stream stream)
    {
      base.ToStream(stream);

      for (var i = 0; i < _software.Length; ++i)
      {
        WriteBigEndian(stream, _software[i].Revision);
      }

    }

    /// <summary>
    /// Compares each local entry with the entry at the same index of the other object, fetched
    /// through GetSoftware. It returns false at the first revision that differs.
    /// </summary>
    public bool Equals(CE_VERSION_INFO compare)
    {
      for (var i = 0; i < _software.Length; ++i)
      {
        if (!_software[i].Equals(compare.GetSoftware((OneVersionIndex)i)))
        {
          return false;
        }
      }

      return true;
    }


  }
}
