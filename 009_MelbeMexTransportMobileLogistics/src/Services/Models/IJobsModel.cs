using System;
using System.Collections.Generic;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Sys;
using MelbeMex.Sys.Threading;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    /// <summary>
    /// Passes the model; the JobsChangedEvent form below adds the dispatch id that changed.
    /// </summary>
    public delegate void IJobsModelEvent(IJobsModel jobModel);
    /// <summary>
    /// dispatchId names the job the change applies to.
    /// </summary>
    public delegate void JobsChangedEvent(IJobsModel jobsModel, int dispatchId);

    /// <summary>
    /// This model stores all data for a job
    /// </summary>
    public interface IJobsModel : IModel, ISummary
    {
        /// <summary>
        /// Raised when read state changes; handlers should read UnreadMessages again.
        /// </summary>
        event IJobsModelEvent OnDriverMessageReadChanged;
        event JobsChangedEvent OnJobReadChanged;

        /// <summary>
        /// A job has been received, but maybe not sent to the M16 yet
        /// (maybe is pending book-off)
        /// </summary>
        event JobsChangedEvent OnJobsChanged;
        /// <summary>
        /// Raised when the driver message set changes, not when its read state does.
        /// </summary>
        event IJobsModelEvent OnDriverMessagesUpdated;
        /// <summary>
        /// Raised with the dispatch id of the job whose status changed.
        /// </summary>
        event JobsChangedEvent OnJobStatusChanged;

        /// <summary>
        /// Count of number of jobs, useful for seeing if anything at all has changed
        /// </summary>
        int JobsCount { get; }

        /// <summary>
        /// The pre-defined list of delay reasons that the driver can use
        /// </summary>
        List DelayReasons { get; }

        /// <summary>
        /// List of divisions
        /// </summary>
        List Divisions { get; }

        /// <summary>
        /// Pre-defined reject reasons, not all may be used by legs, as different
        /// leg types may have different reject reasons
        /// </summary>
        List RejectReasons { get; }

        /// <summary>
        /// Pallet types list
        ///  YES = 27,
        ///  ONEWAY = 28,
        ///  LOAN = 29,
        ///  RECYCLE = 30
        /// </summary>
        List PalletTypes { get; }

        /// <summary>
        /// List of trailer objects
        /// </summary>
        List Trailers { get; }

        /// <summary>
        /// Possible trailer types defined by the fleet
        /// no discernable use yet
        /// </summary>
        List VehicleUsages { get; }

        /// <summary>
        /// All of the messages that the driver is allowed to use - unless a leg revises this
        /// Each item type can be retreived with the PredefinedMessageText function
        /// </summary>
        List PredefinedMessages { get; }

        /// <summary>
        /// The pickup questions for a leg that does not have the pickup questions
        /// over-ridden for this particular job leg
        /// </summary>
        QuestionList PickupQuestions { get; }

        /// <summary>
        /// The delivery questions for a leg that does not have the delivery questions
        /// over-ridden for this particular job leg
        /// </summary>
        QuestionList DeliveryQuestions { get; }

        /// <summary>
        /// The last list of fuel stations that the driver got
        /// </summary>
        List FuelStations { get; }

        /// <summary>
        /// True if there are unread messages
        /// </summary>
        bool UnreadMessages { get; }

        /// <summary>
        /// True if there are unread jobs
        /// </summary>
        bool UnreadJobs { get; }

        /// <summary>
        /// Job templates
        /// </summary>
        List JobTemplates { get; }

        /// <summary>
        /// Read the text of a particular pre-defined message
        /// </summary>
        /// <param name="messageId">message number</param>
        /// <returns>String of uint95 characters</returns>
        string PredefinedMessageText(int messageId);

		/// <summary>
		/// Fleet email address list
		/// </summary>
	    List FleetEmailAddressList { get; }

		/// <summary>
		/// Driver email address
		/// </summary>
	    List DriverEmailAddressList { get; }

		/// <summary>
		/// Given a driver will with the fleet email address list
		/// </summary>
		/// <param name="driverId"></param>
		/// <returns></returns>
	    ListId GetDriversEmailAddressListId(int driverId);
    }

}
