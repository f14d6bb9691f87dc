/*
 * Carries a vehicle's axle count, category and total combined mass. ToStream writes two single
 * bytes and then the mass as 32 bits big-endian, after the base packet fields. Parse reads them
 * back in that order.
 */
using System.IO;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol
    {
    public class CE_IAP_TCM : BaseStructData
        {
        private byte _numOfAxles;
        private int _totalCombinedMass;
        private byte _vehicleCategory;

        public byte NumOfAxles
            {
            get { return _numOfAxles; }
            set { _numOfAxles = value; }
            }

        public byte VehicleCategory
            {
            get { return _vehicleCategory; }
            set { _vehicleCategory = value; }
            }

        public int TotalCombinedMass
            {
            get { return _totalCombinedMass; }
            set { _totalCombinedMass = value; }
            }

        private readonly ILog _log = log4net.LogManager.GetLogger(typeof(CE_IAP_TCM));

        public CE_IAP_TCM()
            : base(CEPrivateMessageType.CE_IAP_TCM)
            {
            }

        protected CE_IAP_TCM(CEPrivateMessageType messageType)
            : base(messageType)
            {
            }

        public override void ToStream(Stream stream)
            {
            base.ToStream(stream);
            stream.WriteByte(_numOfAxles);
            stream.WriteByte(_vehicleCategory);
            // The mass is four bytes, high byte first: 5000 (0x00001388) goes out as 00 00 13 88.
            WriteBigEndian(stream, _totalCombinedMass);
            }

        public override void Parse(byte[] data, ref int byteIndex)
            {
            base.Parse(data, ref byteIndex);
            // Single bytes, so axle counts and categories range from 0 to 255.
            _numOfAxles = data[byteIndex++];
            _vehicleCategory = data[byteIndex++];
            ReadBigEndian(data, ref byteIndex, ref _totalCombinedMass);

            _log.DebugFormat("Parsed {0}", ToString());
            }

        public override string ToString()
            {
            // VehicleCategory is labelled Configuration in this text, so search the logs for that
            // word.
            return string.Format("CE_IAP_TCM NumOfAxles: {0} Configuration: {1} TotalCombinedMass: {2}", NumOfAxles, VehicleCategory, TotalCombinedMass);
            }
        }
    }
