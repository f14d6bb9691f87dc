/*
 * Holds one SMS per profile with its number, text, time, sent flag and read state. It raises
 * events when the message is marked read or when its contact name is set. The contact name is not
 * stored, and the number is shown until a name is set.
 */
using System;
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data.Phone
{
	public class SmsMessage
	{
  		public delegate void SmsMessageEvent(SmsMessage message);

        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }

        public string Number { get; set; }
        public string Message { get; set; }
        public DateTime MessageDateTime { get; set; }
        public bool Sent { get; set; }
	    private bool _read;

        /// <summary>
		/// If a message is marked as read, state event OnMessageRead
		/// </summary>
		public bool IsRead
		{
			get { return _read; }
			set
        	{ 
            	_read = value;
            	// Fires on every set to true, even if the message was already read. Setting false
            	// never fires.
            	if (_read && OnMessageRead != null)
            	{
            		OnMessageRead(this);
            	}
			}
        }

	    private string _person;
        public event SmsMessageEvent OnMessageRead;
        public event SmsMessageEvent OnLookUpChanged;

        /// <summary>
        /// Added to aid the UI devs using these objects
        /// </summary>
        [Ignore]
        public bool Combined { get; set; }

        [Ignore]
        public string Person
        {
            get
            {
                // Returns the looked-up name when it is non-empty, otherwise the raw number.
                if (!string.IsNullOrEmpty(_person))
                {
                    return _person;
                }
                return Number;
            }
            set
            {
                _person = value;
                // Raised on every set, including null or an unchanged name.
                if (OnLookUpChanged != null)
                {
                    OnLookUpChanged(this);
                }
            }
        }
	}
}
