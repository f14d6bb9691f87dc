/*
 * Describes a job state: its name, colour and value, and flags for which messages and reports it
 * sends. Its extra questions are JobStateAdditionalInfo rows linked by JobStateId. AdditionalInfo
 * is ignored by sqlite-net, so those rows must be loaded into the list separately before the label
 * indexer can find them.
 */
using System;
using System.Collections.Generic;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16;
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
    public class JobState
    {
        public JobState() { }

        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }

        public String Name { get; set; }

        public String Colour { get; set; }

        public int StateValue { get; set; }

        public bool SendMessage { get; set; }
        public bool SendMdtStatusReport { get; set; }
        public MdtStatusReportType ReportType { get; set; }
        public bool SendStatusReport { get; set; }
        public Byte ReasonCode { get; set; }
        public Byte InputNumber { get; set; }

        [Ignore]
        public List<JobStateAdditionalInfo> AdditionalInfo { get; set; } = new List<JobStateAdditionalInfo>();

        [Ignore]
        public JobStateAdditionalInfo this[string name]
        {
            get
            {
                try
                {
                    foreach (var additionalInfo in AdditionalInfo)
                    {
                        // Returns the first entry whose Label equals name exactly, with case
                        // counted, or null if there is none. A null Label or a null list throws
                        // inside the loop, and the catch turns that into null as well.
                        if (additionalInfo.Label.Equals(name))
                        {
                            return additionalInfo;
                        }
                    }
                    return null;
                }
                catch
                {
                    return null;
                }
            }
        }


    }
    public class JobStateAdditionalInfo
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }

        public int JobStateId { get; set; }

        public string Label { get; set; }

        public string Value { get; set; }

        public string QuestionText { get; set; }

        public QuestionTypes QuestionType { get; set; }
    }
}
