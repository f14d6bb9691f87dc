/*
 * Opens serial-style connections to a remote port server over TCP. The endpoint-and-baud-rate
 * Create first connects to the settings port, which is the data port plus one. It writes a baud
 * rate line there, reads the whole reply, and succeeds only if a "speed" entry matches the
 * requested rate. It then returns a StreamSerialIO that opens the data connection itself through a
 * callback. The config-section overload reads the settings and, when Shared is set, reuses one
 * instance per endpoint and baud rate through a static dictionary.
 */
using log4net;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO.Serial;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Network
{
    #region RemoteComportSerialIOFactory

    /// <summary>
    /// Summary description for RemoteComportSerialIOFactory.
    /// </summary>
    public class RemoteCOMPortSerialIOFactory : ISerialIOFactory
    {
        protected static ILog _log = LogManager.GetLogger(typeof(RemoteCOMPortSerialIOFactory));
        /// <summary>
        /// Keys take the form "endpoint,baudrate". The field is static, so shared instances are
        /// reused across every factory instance.
        /// </summary>
        private static Dictionary<string, ISerialIO> _sharedPorts = new Dictionary<string, ISerialIO>();

        public RemoteCOMPortSerialIOFactory()
        {
        }

        /// <summary>
        /// Configure the com port to pass data raw.
        /// </summary>
        /// <param name="endPoint"></param>
        /// <param name="baudRate"></param>
        /// <returns></returns>
        public ISerialIO Create(string endPoint, int baudRate)
        {
            string[] configInfo = endPoint.Split(':');
            IPAddress settingsIPaddress = IPAddress.Parse(configInfo[0]);
            int dataPort = Int32.Parse(configInfo[1]);
            int settingsPort = dataPort + 1;
            
            bool isConfigured = false;
            TcpClient settingsTcpClient = new TcpClient();
            try
            {
                _log.DebugFormat("address - {0}, dataPort - {1}", configInfo[0], dataPort);

                settingsTcpClient.Connect(new IPEndPoint(settingsIPaddress, settingsPort));
                Stream settingsStream = settingsTcpClient.GetStream();
                using (StreamWriter sw = new StreamWriter(settingsStream))
                {
                    _log.Debug("write raw");
                    sw.Write(string.Format("{0} raw -echo\n\r", baudRate));
                    sw.Flush();
                    using (StreamReader sr = new StreamReader(settingsStream))
                    {
                        // ReadToEnd blocks until the remote side closes the settings connection,
                        // so the whole reply is in hand before it is parsed.
                        string input = sr.ReadToEnd();
                        // The reply is split into entries on ';' and each entry on spaces. An
                        // entry such as "speed 38400", when baudRate is 38400, marks success and
                        // stops the scan.
                        string[] lines = input.Split(';');
                        foreach (var line in lines)
                        {
                            _log.DebugFormat("result - line {0}", line);
                            string[] caseSwitch = line.Split(' ');
                            if (caseSwitch[0].Trim() == "speed" && Int32.Parse(caseSwitch[1]) == baudRate)
                            {
                                _log.Debug("configured");
                                isConfigured = true;
                                break;
                            }
                        }
                    }
                }
            }
            finally
            {
                // The settings connection is closed whether configuration matched, failed to match
                // or threw.
                settingsTcpClient.Close();
            }

            // A reply that never reports the requested speed, including an empty reply, ends here
            // with an exception and no data connection is attempted.
            if (!isConfigured)
            {
                throw new ApplicationException(string.Format("Unable to configure Remote COM Port to {0}", baudRate));
            }

            // No data connection is opened here. StreamSerialIO calls this callback when it is
            // constructed and again after its stream was dropped following an error, and each call
            // connects a new TcpClient to the data port.
            return new StreamSerialIO(() =>
            {
                _log.InfoFormat("Creating RemoteCOMPortSerialIOFactory on {0}:{1}", settingsIPaddress, dataPort);
                var tcpClient = new TcpClient();
                tcpClient.Connect(new IPEndPoint(settingsIPaddress, dataPort));
                return tcpClient.GetStream();
            });
        }

        public ISerialIO Create(IConfigSection configSection, object context)
        {
            bool shared = configSection["Shared", false];               // Return the shared port rather than the new one
            int baudRate = configSection["BaudRate", 38400];            // Serial Port Baud Rate
            int readTimeout = configSection["ReadTimeout", -1];         // The number of milliseconds before a time-out occurs when a read operation does not finish
            int writeTimeout = configSection["WriteTimeout", -1];       // The number of milliseconds before a time-out occurs when a write operation does not finish
            string handshake = configSection["Handshake", "None"];

            // With the empty default, Create fails when it parses the address.
            string endPoint = configSection["IPEndpoint", ""];

            string sharedPortName = endPoint + "," + baudRate.ToString();

            // Is it OK to share ports
            ISerialIO serialIO = null;
            // Requests without Shared always get a new connection and are not stored. A shared
            // request with no entry yet creates one and stores it.
            if (shared && _sharedPorts.ContainsKey(sharedPortName))
            {
                serialIO = _sharedPorts[sharedPortName];
            }

            if (serialIO == null)
            {
                serialIO = Create(endPoint, baudRate);
                if (shared)
                {
                    _sharedPorts[sharedPortName] = serialIO;
                }
            }

            return serialIO;
        }
    }

    #endregion
}
