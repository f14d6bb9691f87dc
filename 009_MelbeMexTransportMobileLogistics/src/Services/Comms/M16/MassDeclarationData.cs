/*
 * Builds the binary payload for a mass declaration. It holds scale type and state, total mass,
 * each axle group's mass and section type, the leg and mass scheme ids, an overweight flag and the
 * ticket id. Masses are sent as whole hundredths through ConvertToInt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelbeMex.Sys.IO;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16
{
    public class MassDeclarationData
    {
        public enum ScaleType
        {
            Manual = 0,
            LoadSMART = 1,
            Tramanco = 2,
            LoadMan = 3,
            LoadMaxx = 4,
            LoadSMARTOBM = 5,
        }

        public enum ScaleState
        {
            OK = 0
        }

        public struct AxleGroupMass
        {
            public double MassAxleGroup;
            public MelbeMex.Transport.GenericProtocol.Logistics.Lists.MassVehicleSectionTypes AxleGroupType;
        }

        public ScaleType ScalesType;
        public ScaleState ScalesState;
        public float TotalMass;
        public List<AxleGroupMass> AxleGroups;
        public string TicketId;
        public int LegId;
        public int MassSchemeItemID;
        public bool OverWeight;

        public MassDeclarationData()
        {
            AxleGroups = new List<AxleGroupMass>();
        }

        public byte[] Payload
        {
            get
            {
                ByteStreamWriter bsw = new ByteStreamWriter();
                bsw.WriteByte((byte)ScalesType);
                bsw.WriteByte((byte)ScalesState);
                bsw.Write4ByteInteger(ConvertToInt(TotalMass));
                // The group count takes one byte and comes before the groups, so a reader knows
                // how many mass-and-type entries follow.
                bsw.WriteByte((byte)AxleGroups.Count);
                foreach (AxleGroupMass agm in AxleGroups)
                {
                    bsw.Write4ByteInteger(ConvertToInt(agm.MassAxleGroup));
                    bsw.WriteByte((byte)agm.AxleGroupType);
                }
                bsw.Write4ByteInteger(LegId);
                bsw.Write4ByteInteger(MassSchemeItemID);
                bsw.WriteByte(OverWeight ? (byte)1 : (byte)0);
                bsw.WriteASCIIStringDelimited(TicketId, -1, (byte)18);

                return bsw.ToByteArray();
            }
        }

        private int ConvertToInt(double mass)
        {
            // Adds 0.005 before scaling by 100 and truncating, so 2.996 becomes 300 instead of
            // 299, and 7.5 becomes 750.
            return (int)((mass + 0.005) * 100);
        }
    }
}
