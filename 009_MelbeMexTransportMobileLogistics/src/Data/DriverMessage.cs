/*
 * Stores a driver message with its sender, address, position, expiry, and read, reply and sent
 * flags. Setting IsReply raises OnMessageReplied on each assignment. SetMessageRead marks the
 * message read once, reports its MessageId to the "Mcc" comms handler and raises OnMessageRead.
 */
using System;
using System.Net.Sockets;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
    public class DriverMessage
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int MessageId { get; set; }

        public int ProfileId { get; set; }

        public string Message { get; set; }

        private bool _reply;
        public bool IsReply
        {
            get { return _reply; }
            // Raised on every assignment, even when the value does not change. When sqlite-net
            // fills a loaded row no handler is attached yet, so only later sets reach a handler.
            set
            {
                _reply = value;
                if (OnMessageReplied != null)
                {
                    OnMessageReplied(this);
                }
            }
        }

        public bool IsRead { get; set; }

        public DateTime Date { get; set; }

        public string Name { get; set; }

        public string Address { get; set; }

        public string PhoneNumber { get; set; }

        public Double Latitude { get; set; }

        public Double Longitude { get; set; }

        public DateTime ExpiryDate { get; set; }

        public Boolean Sent { get; set; }

        [Ignore]
        public Boolean HasAddress { get { return !String.IsNullOrEmpty(Address) || (Latitude != 0 && Longitude != 0); } }

        public delegate void MessageEvent(DriverMessage message);

        public event MessageEvent OnMessageRead;
        public event MessageEvent OnMessageReplied;

        public void SetMessageRead()
        {
            // Later calls do nothing while IsRead stays true, so the read report goes out once for
            // each instance.
            if (!IsRead)
            {
                IsRead = true;
                (ServicesList.Instance["Mcc"] as InterfaceCommsService).DataHandler.MessageRead(this.MessageId);
                if (OnMessageRead != null)
                {
                    OnMessageRead(this);
                }
            }
        }
    }
}
