/*
 * Keeps per-dispatch bus ticket tallies for printing. BusPrintRouteData counts multi and period
 * tickets, and AddPassenger adds single tickets to matching BusPrintManualTicket entries. The
 * ticket list is marked Ignore, so SQLite stores route rows and ticket rows in separate tables.
 */
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bus;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
	public class BusPrintRouteData
	{
		[PrimaryKey, AutoIncrement]
		public int Id { get; set; }
		public int ProfileId { get; set; }
		public int DispatchID { get; set; }
		public string Name { get; set; }
		public string Ref { get; set; }
		public int MultiTickets { get; set; }
		public int PeriodTickets { get; set; }
		public float Fare { get; set; }

		[Ignore]
		public List<BusPrintManualTicket> ManualTickets { get; set; }

		public BusPrintRouteData()
		{
			ManualTickets = new List<BusPrintManualTicket>();
		}

		/// <summary>
		/// Multi and Period tickets only raise their counter and return null. For Single, the
		/// ticket whose Ref equals ticketIdRef gets one added to Count, fare is added to Fare, and
		/// that ticket is returned. With no match it returns null and changes nothing. Fare only
		/// grows for single tickets.
		/// </summary>
		public BusPrintManualTicket AddPassenger(TicketTypes ticketType, string ticketIdRef, float fare)
		{
			switch (ticketType)
			{
				case TicketTypes.Multi:
					MultiTickets++;
					break;
				case TicketTypes.Period:
					PeriodTickets++;
					break;
				case TicketTypes.Single:
					BusPrintManualTicket bpmt = ManualTickets.FirstOrDefault(mt => mt.Ref == ticketIdRef);
					if (bpmt != null)
					{
						bpmt.Count++;
						Fare += fare;
					}
					return bpmt;
			}

			return null;
		}
	}

	public class BusPrintManualTicket
	{
		[PrimaryKey, AutoIncrement]
		public int Id { get; set; }
		public int ProfileId { get; set; }
		public int DispatchID { get; set; }
		public string Name { get; set; }
		public string Ref { get; set; }
		public int Count { get; set; }
	}
}
