/*
 * Builds a fixed vehicle combination from a MassSchemeItem. It copies the scheme's identity
 * fields, wraps each MassVehicleSection in a VehicleSection and sums their axle counts. This lets
 * VehicleMass.SelectCombination take the sections, limit and keys in one step.
 */
using System;
using System.Collections.Generic;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.Mobile.Logistics.Data.Mass
{
    public class Combination
    {
        private readonly int _massSchemeID;
        private readonly int _massSchemeUniqueKey;
        private readonly string _name;
        private List<VehicleSection> _sections;
        private readonly Decimal _totalLimit;
        private readonly string _externalRef;
        private readonly int _totalAxleCount;

        public string Name { get { return _name; } }
        public int MassSchemeID { get { return _massSchemeID; } }
        public int MassSchemeUniqueKey { get { return _massSchemeUniqueKey; } }
        public List<VehicleSection> Sections { get { return _sections; } }
        public Decimal TotalLimit { get { return _totalLimit; } }
        public string ExternalRef { get { return _externalRef; } }
        public int TotalAxleCount { get { return _totalAxleCount; } }

        public Combination(MassSchemeItem msi)
        {
            _sections = new List<VehicleSection>();
            _name = msi.Name;
            _massSchemeID = msi.ItemId;
            _massSchemeUniqueKey = msi.UniqueKey;
            _externalRef = msi.ExternalRef;
            // A negative limit becomes -1. Zero stays zero, which VehicleMass.TotalMassWeightLimit
            // reads as "sum the section limits". For example, 42500 kg becomes 42.5.
            _totalLimit = msi.TotalLimit >= 0 ? msi.TotalLimit/1000M : -1;  //  M16 mass limit is expressed in kgs
            _totalAxleCount = 0;
            // Keeps the scheme's section order, which VehicleMass.IsVehicleValid and
            // IapDescription depend on, since both read index 0 as the leading unit.
            foreach (MassVehicleSection sec in msi.VehicleSections)
            {
                VehicleSection section = new VehicleSection(sec);
                _sections.Add(section);
                _totalAxleCount += section.AxleCount;
            }
        }
    }
}
