using System;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Sys;
using MelbeMex.Sys.Threading;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    /// <summary>
    /// ref screenRevealed lets a handler report that it has already shown a screen, so later
    /// handlers can skip showing theirs.
    /// </summary>
    public delegate void MassDeclared(float totalMass, int legId, ref bool screenRevealed);

	/// <summary>
	/// Mass scheme settings; OverWeight is judged against the mass declared to the unit.
	/// </summary>
	public interface IMassModel
    {
        int LegId { get; set; }

        event MassDeclared OnMassDeclared;
		int MassSchemeItemID { get; }
		int MassSchemeUniqueKey { get; }
		ListId MassSchemeListID { get; }

		/// <summary>
		/// Whether we are currently over-weight according to the
		/// mass declared to the m16
		/// </summary>
		bool OverWeight { get; }

        event EventHandler MassSchemeListChanged;
    }    
}
