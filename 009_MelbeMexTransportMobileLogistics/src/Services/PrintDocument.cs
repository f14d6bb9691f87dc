/*
 * Collects PrintCommand objects in order and sends their concatenated bytes to the service
 * registered as "Printer". Callers add commands through the PrintCommands list and then call
 * Print. Print also logs a plain-text rendering of the document for diagnostics.
 */
using System;
using System.Collections.Generic;

using MelbeMex.Transport.Mobile.Logistics.Utilities;

using log4net;
using MelbeMex.Sys.Services;
using System.Text;
using System.IO;

namespace MelbeMex.Transport.Mobile.Logistics.Services
{
  public class PrintDocument
  {
    private readonly static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(PrintDocument));

    private List<PrintCommand> _printCommands;

    public List<PrintCommand> PrintCommands
    {
      get { return _printCommands; }
    }

    public PrintDocument()
    {
      _printCommands = new List<PrintCommand>();
    }

    public void Print()
    {
      byte[] printData = GetPrintData();

      PrinterService printerService = ServicesList.Instance["Printer"] as PrinterService;
      if (printerService != null)
      {
        string printText = GetPrintString();
        if (printText != null && printText != string.Empty)
        {
          _log.Info(printText);
        }
        // PrinterService.Print logs transmission errors rather than throwing, so only a missing
        // service surfaces as an exception here.
        printerService.Print(printData);
      }
      else
        throw new Exception("Can't find Printer service");
    }


    public byte[] GetPrintData()
  {
      byte[] contentArray;
      using (MemoryStream stream = new MemoryStream())
      {
        // Commands are written in list order; an empty list yields an empty array.
        foreach (PrintCommand command in _printCommands)
        {
          byte[] commnandBytes = command.Print();
          stream.Write(commnandBytes, 0, commnandBytes.Length);
        }
        contentArray = stream.ToArray();
      }
      return contentArray;
    }

    public string GetPrintString()
    {
      StringBuilder sb = new StringBuilder();
      if (_printCommands != null && _printCommands.Count > 0)
      {
        foreach (PrintCommand command in _printCommands)
        {
          try
          {
            // Only text and new-line commands contribute, so the logged string shows the content
            // without bold or alignment formatting.
            if (command is TextPrintCommand)
            {
              sb.Append((command as TextPrintCommand).Text);
            }
            else if (command is NewLinePrintCommand)
            {
              sb.Append("\r\n");
            }
          }
          catch (Exception ex)
          {
          }
        }
      }
      return sb.ToString();
    }
  }
}
