/*
 * Opens one SQLite file in the user's personal folder and makes sure every type in tableTypes has
 * a table before a connection is used. Initialize starts table creation and returns the task
 * without waiting. GetConnection builds a new async connection on each call and, until a creation
 * pass has finished, runs one itself and blocks on it. Both paths share the static initialized
 * flag, which CreateDatabase sets only after the tables exist and the profile check has run. If
 * the Profile table is empty, the rows in TestData.All are inserted.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Data.DriverPoints;
using MelbeMex.Transport.Mobile.Logistics.Data.IAP;
using MelbeMex.Transport.Mobile.Logistics.Data.Mass;
using MelbeMex.Transport.Mobile.Logistics.Data.Phone;
using MelbeMex.Transport.Mobile.Logistics.Data.SafeJourney;
using SQLite;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Data.DefectReport;
using MelbeMex.Transport.Mobile.Logistics.Data.Fatigue;
using MelbeMex.Transport.Mobile.Logistics.Data.IncidentReport;
using MelbeMex.Transport.Mobile.Logistics.Data.OverSpeed;
using MelbeMex.Transport.Mobile.Logistics.Data.TripAnswers;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
    public static class Database
    {
#region Common Database (Same for all profiles)

        /// <summary>
        /// Every connection opens this same file, so all profiles share one database; most of the
        /// row types shown carry a ProfileId column to keep each profile's rows apart.
        /// </summary>
        private static readonly string Path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Database.db");

        /// <summary>
        /// Stays false until a CreateDatabase pass has finished, and until then every GetConnection
        /// call runs a pass of its own.
        /// </summary>
        private static bool initialized = false;

        /// <summary>
        /// Without FullMutex sqlite-net locks the shared connection for each call, so the row id an
        /// insert reads back is its own, not that of another thread's insert at the same moment, and
        /// the transactions of two models saving at once (InsertAllAsync) do not interleave.
        /// </summary>
        private const SQLiteOpenFlags OpenFlags = SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create;

        /// <summary>
        /// Each type here gets a table at startup, and sqlite-net's CreateTables also adds columns
        /// for new properties on existing tables. A row type left out of this list gets no table,
        /// so reads and inserts for it fail.
        /// </summary>
        private static readonly Type[] tableTypes= new Type[]
        {
            typeof(Profile),
            typeof(ProfileCredential),

            typeof(Override),

            typeof(CachedLogin),

            typeof(ListObject),

            typeof(Packet),

            typeof(PreTripData),
            typeof(JobsModelData),
            typeof(JobData),
            typeof(DriverMessage),

            typeof(DepartLegWayPoint),

            typeof(AlertAction),

            typeof(ContainerJobData),
            typeof(ContainerData),

            typeof(DeliveryJobData),

            typeof(PhotoImage),

            typeof(TrackingFlagData),
            typeof(TrackingModelData),

            typeof(MultiPickupContainerJobData),

            typeof(PalletRejectedLegJobData),
            typeof(PalletJobData),


            typeof(DocumentModel),
            typeof(DocumentLibrary),
            typeof(ManifestFile),

            typeof(PalletLegArriveTimes),

            typeof(App),

            typeof(DriverPointsData),
            typeof(Rules),
            typeof(RuleData),
            typeof(MDTRule),
            typeof(Graphs),
            typeof(GraphDescription),
            typeof(GraphLabelDescription),
            typeof(DriverDeductions),
            typeof(RuleBreakData),
            typeof(LabelGraphData),
            typeof(LabelDataForWeek),

            typeof(MissedCall),
            typeof(PhoneBook),
            typeof(SmsMessage),
            typeof(VoiceMail),

            typeof(IAPVersion),
            typeof(VehicleCategoryAxles),
            typeof(CommentCodeItem),
            typeof(DeclarationComment),

            typeof(DeclarationMass),

            typeof(FatigueDriverOnBreak),
            typeof(FatigueStationaryPeriod),

            typeof(SatelliteData),

            typeof(VehicleUsageData),

            typeof(VehicleMass),
            typeof(VehicleSection),
            typeof(HistoricVehicleMass),
            typeof(MassSchemeData),

            typeof(JobState),
            typeof(JobStateAdditionalInfo),

            typeof(AssetOnBoard),

            typeof(ThirdPartyApps),

            typeof(VoiceMailNumber),

            typeof(SpeakerData),

            typeof(StatusModelData),

            typeof(TripFuelUsage),

            typeof(SafeJourneyPlan),
            typeof(SafeJourneyMessage),
            typeof(SafeJourneyTask),
            typeof(SafeJourneyTrailer),
            typeof(SafeJourneyPlanAddress),
            typeof(FleetTrailer),
            typeof(AssetTrailerList),

            typeof(AppSettings),

            typeof(Defect),
            typeof(DefectLog),
            typeof(DefectQuestionAnswer),

            typeof(Incident),
            typeof(IncidentLog),
            typeof(IncidentQuestionAnswer),

            typeof(LogData),
            typeof(BreakAlertReminder),
            typeof(OverSpeedAlertData),
            typeof(OverSpeedAlertConfig),

            typeof(ListMultiDefaults),
            typeof(AssetAssociation),

            typeof(IDPPacket),
            typeof(DefectAnswerPhoto),
            typeof(IncidentAnswerPhoto),
            typeof(PassengerJobData),
           
            typeof(UserCreatedLegsData),
            
            typeof(BusPrintRouteData),
            typeof(BusPrintManualTicket),
            
            typeof(CachedTripTemplateAnswer),
            typeof(CachedTripTemplateItemAnswerRow)
        };



#endregion

        #region Database Access

        public static Task Initialize(CancellationToken cancellationToken)
        {
            // The third argument is sqlite-net's storeDateTimeAsTicks, so DateTime columns and
            // DateTime parameters are both written as tick counts and comparisons such as the log
            // purge compare like with like.
            var connection = new SQLiteAsyncConnection(Path, OpenFlags, true);

            return CreateDatabase(connection, cancellationToken);
        }

        public static SQLiteAsyncConnection GetConnection(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Uses the same path and flags as Initialize, so both work on one file.
            var connection = new SQLiteAsyncConnection(Path, OpenFlags, true);
            if (!initialized)
            {
                // Blocks the caller until the tables exist and seeding is done, so the returned
                // connection can be queried straight away.
                CreateDatabase(connection, cancellationToken).Wait();
            }
            return connection;
        }


        /// <summary>
        /// Runs on a pool thread and waits on each async step in turn, because the count needs the
        /// created tables and the seed insert depends on the count.
        /// </summary>
        private static Task CreateDatabase(SQLiteAsyncConnection connection, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew(() =>
            {
                connection.CreateTablesAsync(CreateFlags.None, tableTypes).Wait();

                var profiles = connection.Table<Profile>().CountAsync();
                profiles.Wait();
                // Seeding happens only while the Profile table has no rows, so once any profile
                // exists later starts skip it.
                if (profiles.Result == 0)
                {
                    // sqlite-net runs InsertAll in one transaction by default, so either all seed
                    // rows are written or none are.
                    connection.InsertAllAsync(TestData.All).Wait();
                }

                // Set last, so an exception in any step above leaves the flag false and the next
                // GetConnection call tries again.
                initialized = true;
            });
        }
        #endregion
    }
}
