/*
 * Defines print commands that each produce the raw bytes for one piece of thermal-printer output,
 * which a PrintDocument concatenates in order. The base class returns whatever bytes a subclass
 * stores in Data. TextPrintCommand encodes its text on every Print call instead.
 */
using System.Text;

using MelbeMex.Transport.Mobile.Logistics.Utilities;

using log4net;
using MelbeMex.Sys.Services;

namespace MelbeMex.Transport.Mobile.Logistics.Services
{
  /// <summary>
  /// Class for printing documents to the thermal printer
  /// </summary>
  public class PrintCommand
  {
    private byte[] _data;

    protected byte[] Data
    {
      get { return _data; }
      set { _data = value; }
    }

    public virtual byte[] Print()
    {
    return _data;
    }
  }

  public class TextPrintCommand : PrintCommand
  {
    private string _text;

    public string Text
    {
      get { return _text; }
      set { _text = value; }
    }

    public TextPrintCommand(string text)
    {
      _text = text;
    }

    /// <summary>
    /// Encoding.ASCII replaces any character outside the ASCII range with '?', so accented text
    /// prints as question marks.
    /// </summary>
    public override byte[] Print()
    {
      return System.Text.Encoding.ASCII.GetBytes(_text);
    }
  }

  public class NewLinePrintCommand : PrintCommand
  {
    public NewLinePrintCommand()
    {
      // PrintDocument.GetPrintString renders this command as \r\n in its logged text.
      this.Data = new byte[] { (byte)(10) };
    }
  }

  public class BoldOnPrintCommand : PrintCommand
  {
    public BoldOnPrintCommand()
    {
      // BoldOn and BoldOff share their first two bytes and differ only in the last, 1 versus 0.
      this.Data = new byte[] { (byte)(27), (byte)(69), (byte)(1) };
    }
  }

  public class BoldOffPrintCommand :PrintCommand
  {
    public BoldOffPrintCommand()
    {
      this.Data = new byte[] { (byte)(27), (byte)(69), (byte)(0) };
    }
  }

  public class LeftAlignOnPrintCommand : PrintCommand
  {
    public LeftAlignOnPrintCommand()
    {
      // The three alignment commands share a prefix and end in 0, 1 or 2, matching the byte list
      // at the end of the file.
      this.Data = new byte[] { (byte)(27), (byte)(97), (byte)(0) };
    }
  }

  public class CentreAlignOnPrintCommand : PrintCommand
  {
    public CentreAlignOnPrintCommand()
    {
      this.Data = new byte[] { (byte)(27), (byte)(97), (byte)(1) };
    }
  }

  public class RightAlignOnPrintCommand : PrintCommand
  {
    public RightAlignOnPrintCommand()
    {
      this.Data = new byte[] { (byte)(27), (byte)(97), (byte)(2) };
    }
  }

  //$1B $61 $00    Select the Left Align
  //$1B $61 $01    Select the Center Align
  //$1B $61 $02    Select the Right Align
}
