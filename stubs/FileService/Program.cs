// Stand-in for the document file web service (FileService.asmx, SOAP over HTTP), which can't be had here.
// DownloadDocumentLibraryFileForVehicle answers, base64-encoded, the file data/libraries/<libraryId>/<fileId>.<ext>.
using System;
using System.IO;
using System.Linq;
using System.Xml;

namespace MelbeMex.Stubs.FileService
{
	public static class Program
	{
		private const string Ns = "http://tempuri.org/";

		public static int Main(string[] args)
		{
			int port = 8082;
			string data;
			if (!SoapHost.Options(args, "FileService", ref port, out data))
				return 2;
			string libraries = Path.Combine(data, "libraries");
			var host = new SoapHost(Ns);
			host.Add("DownloadDocumentLibraryFileForVehicle", (request, w) =>
			{
				int library = int.Parse(SoapHost.Arg(request, "libraryId")), file = int.Parse(SoapHost.Arg(request, "fileId"));
				string folder = Path.Combine(libraries, library.ToString());
				string path = Directory.Exists(folder) ? Directory.GetFiles(folder, file + ".*").FirstOrDefault() : null;
				if (path == null)
					throw new FileNotFoundException(string.Format("library {0} has no file {1}", library, file));
				Console.WriteLine("  {0} for fleet {1} vehicle {2} driver {3}", path, SoapHost.Arg(request, "fleetId"),
					SoapHost.Arg(request, "vehicleId"), SoapHost.Arg(request, "driverId"));
				w.WriteString(Convert.ToBase64String(File.ReadAllBytes(path)));
			});
			Console.WriteLine("file service stand-in, libraries in {0}", libraries);
			host.Run(port);
			return 0;
		}
	}
}
