using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
	/// <summary>
	/// A list sent by the base: its type, its id and its items, whose class follows from the list type.
	/// Wire form: version, length, list type byte, ListId, item count, items.
	/// </summary>
	public class List : IList
	{
		private int _versionNumber = 1;
		private ListTypes _listType;
		private ListId _id;
		private List<IListItem> _listItems;

		/// <summary>
		/// An Unknown list type makes CreateListItem fall back to a plain ListItem.
		/// </summary>
		public List() : this(ListTypes.Unknown) { }

		public List(ListTypes listType)
		{
			_listType = listType;
			_id = new ListId();
			_listItems = new List<IListItem>();
		}

		public ListId Id
		{
			get { return _id; }
			set { _id = value; }
		}

		public ListTypes ListType
		{
			get { return _listType; }
			set { _listType = value; }
		}

		public List<IListItem> ListItems
		{
			get { return _listItems; }
		}

		public IListItem this[string name]
		{
			// This returns the first item with that name, or null when none matches.
			get { return _listItems.Find(i => i.Name == name); }
		}

		public IListItem this[int itemId]
		{
			// This returns the first item with that id, or null when none matches.
			get { return _listItems.Find(i => i.ItemId == itemId); }
		}

		public IEnumerator<IListItem> GetEnumerator()
		{
			return _listItems.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// Creates the item class that a list of the given type carries.
		/// </summary>
		public static IListItem CreateListItem(ListTypes listType)
		{
			// The class must match what the sender encoded for the list type. Several types share
			// AddressItem, PhoneItem or TripTemplateItem, and any type not listed is read as a
			// plain ListItem.
			switch (listType)
			{
				case ListTypes.PalletTypes: return new PalletTypeItem();
				case ListTypes.FleetPhoneBook:
				case ListTypes.DriverPhoneBook: return new PhoneItem();
				case ListTypes.FuelStations: return new FuelStationItem();
				case ListTypes.TransferStations: return new TransferStationItem();
				case ListTypes.MassScheme: return new MassSchemeItem();
				case ListTypes.Category: return new CategoryItem();
				case ListTypes.TrackableAsset: return new TrackableAssetListItem();
				case ListTypes.VehicleUsages: return new VehicleUsageItem();
				case ListTypes.FleetAddressBook:
				case ListTypes.DriverAddressBook:
				case ListTypes.TagLocations:
				case ListTypes.Customers: return new AddressItem();
				case ListTypes.Parts: return new PartItem();
				case ListTypes.Person: return new PersonItem();
				case ListTypes.PassengerStop: return new PassengerStopItem();
				case ListTypes.Organisation: return new OrganisationItem();
				case ListTypes.JobTemplate: return new JobTemplateItem();
				case ListTypes.Products: return new ProductItem();
				case ListTypes.Poi: return new PoiListItem();
				case ListTypes.DefectTemplate: return new DefectTemplateItem();
				case ListTypes.DefectType: return new DefectTypeItem();
				case ListTypes.IncidentTemplate: return new IncidentTemplateItem();
				case ListTypes.DefectSeverity: return new DefectSeverityItem();
				case ListTypes.Questions: return new QuestionItem();
				case ListTypes.PreTripTemplate:
				case ListTypes.PostTripTemplate: return new TripTemplateItem();
				default: return new ListItem();
			}
		}

		public virtual void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			// The list type is one byte and must be read before the items, because it picks their
			// class.
			_listType = (ListTypes)data[index++];
			// The id and items are replaced, not merged, so a second decode doesn't keep old
			// items.
			_id = new ListId();
			_id.Decode(data, ref index);
			int count = BaseLayer.ReadMoreFlag(data, ref index);
			_listItems = new List<IListItem>();
			for (int i = 0; i < count; i++)
			{
				IListItem item = CreateListItem(_listType);
				item.Decode(data, ref index);
				_listItems.Add(item);
			}
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		/// <summary>
		/// Id must be non-null here, because its setter accepts null.
		/// </summary>
		public virtual void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				// Only the low byte of the list type is sent.
				payload.WriteByte((byte)_listType);
				_id.Encode(payload);
				BaseLayer.WriteMoreFlag(payload, _listItems.Count);
				foreach (IListItem item in _listItems)
					item.Encode(payload);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
