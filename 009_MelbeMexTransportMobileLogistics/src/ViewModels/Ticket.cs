/*
 * Holds one line of a bus ticket sale: type, description, fare and a quantity starting at one,
 * which gives SubTotal.
 */
namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
	public class Ticket
	{
		public Ticket(int ticketTypeID, decimal fare, string ticketTypeDescription)
		{
			TicketTypeID = ticketTypeID;
			Fare = fare;
			TicketTypeDescription = ticketTypeDescription;
			Quantity = 1;
		}

		public int TicketTypeID { get; set; }
		public string TicketTypeDescription { get; set; }
		public int Quantity { get; set; }
		public decimal Fare { get; set; }
		public decimal SubTotal { get { return Fare * Quantity; } }
	}
}
