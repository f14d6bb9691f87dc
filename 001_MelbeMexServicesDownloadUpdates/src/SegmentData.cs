namespace MelbeMex.Services.DownloadUpdates
{
  public class SegmentData
  {
    private int _segmentNumber;
    private byte[] _data;

    public int SegmentNumber
    {
      get { return _segmentNumber; }
    }

    public byte[] Data
    {
      get { return _data; }
    }


    /// <summary>
    /// segmentNumber is the 0-based index at which the provider stores this segment.
    /// </summary>
    public SegmentData(int segmentNumber, byte[] data)
    {
      _segmentNumber = segmentNumber;
      _data = data;
    }

  }
}
