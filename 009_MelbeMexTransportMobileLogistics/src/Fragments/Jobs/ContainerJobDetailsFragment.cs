/*
 * Shows a read-only table of the selected container job: each leg's location, the container count,
 * the release, pickup and delivery ETAs, and the container and cargo details. OnResume subscribes
 * to the jobs view model's PropertyChanged, then either rebuilds the table or returns to the
 * "Jobs" back-stack entry when no job is selected. OnPause unsubscribes again. UpdateGui empties
 * the TableLayout and refills it only through AddTableRow, which builds each two-column row with
 * the activity captured in OnAttach.
 */
using System;
using System.ComponentModel;
using System.Text;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Container;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using log4net;
using Container = MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Container.Container;



namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{

  public class ContainerJobDetailsFragment : Fragment
  {
    private readonly ILog _log = LogManager.GetLogger(typeof (ContainerJobDetailsFragment));
    protected readonly JobsViewModel _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();
    private BaseActivity _activity;
    private TableLayout _table;
    /// <summary>
    /// Resolved once when the fragment is constructed and used for every date format on this
    /// screen.
    /// </summary>
    private readonly Data.Locality locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;


    public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
    {
      return inflater.Inflate(Resource.Layout.ContainerJobDetailsFragmentLayout, container, false);
    }


    public override void OnViewCreated(View view, Bundle savedInstanceState)
    {
      // The table is looked up through the host Activity rather than through the inflated view
      // passed in.
      _table = Activity.FindViewById<TableLayout>(Resource.Id.containerJobDetailsTable);
    }


    public override void OnResume()
    {
      base.OnResume();
      ServiceContainer.Resolve<ButtonsViewModel>().ButtonsVisible = false;
      _jobsViewModel.PropertyChanged += JobsViewModelOnPropertyChanged;

      // With no selected job there is nothing to show, so the fragment pops back to "Jobs"; flag 0
      // keeps the "Jobs" entry itself on the stack.
      if (_jobsViewModel.SelectedJob == null)
      {
        FragmentManager.PopBackStack("Jobs", 0);
      }
      else
      {
        UpdateGui();
      }

      // Runs after the rows are built so that the rows just added get the configured typeface too.
      _activity.SetTypefaceToSettings(_table);
    }


    public override void OnPause()
    {
      base.OnPause();
      _jobsViewModel.PropertyChanged -= JobsViewModelOnPropertyChanged;
    }


    public override void OnAttach(Activity activity)
    {
      base.OnAttach(activity);
      _activity = activity as BaseActivity;
    }


    private void JobsViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
    {
      if (propertyChangedEventArgs.PropertyName == "SelectedJob")
      {
        if (this._jobsViewModel.SelectedJob != null)
        {
          // The event may be raised off the UI thread, so the rebuild is marshalled onto it; a
          // change to a null selection leaves the current table as it is.
          Activity.RunOnUiThread(() => UpdateGui());
        }
      }
      else if (propertyChangedEventArgs.PropertyName == "JobDeleted")
      {
        FragmentManager.PopBackStack("Jobs", 0);
      }
      else if (propertyChangedEventArgs.PropertyName == "JobReloaded")
      {
        FragmentManager.PopBackStack("Jobs", 0);
      }
    }


    private void UpdateGui()
    {
      // Expects the selected job to be a ShellContainerJob; the table is cleared so that a
      // repeated call does not duplicate rows.
      var job = _jobsViewModel.SelectedJob as ShellContainerJob;
      _table.RemoveAllViews();

      // Each Pickup, Wait or Delivery leg adds two rows: the labelled location name, then the
      // address under a blank label. Other leg types add nothing.
      foreach (ILeg leg in job.Job)
      {
        switch (job.FindLegType(leg))
        {
          case LegTypes.Pickup:
            //pickup leg
            AddTableRow("From:", leg.Location.Name);
            AddTableRow("", leg.Location.Address);
            break;
          case LegTypes.Wait:
            AddTableRow("Wait:", leg.Location.Name);
            AddTableRow("", leg.Location.Address);
            break;
          case LegTypes.Delivery:
            AddTableRow("To:", leg.Location.Name);
            AddTableRow("", leg.Location.Address);
            break;
        }
      }

      AddTableRow("Quantity:", job.ContainersCount.ToString());
      AddTableRow("Release:", job.Release);

      // Both ETAs come from the second leg (index 1), its arrive and depart times.
      // DateTime.MinValue means unset, so the row is still added but with an empty value.
      if (!job.Job[1].Time.ArriveTime.Equals(DateTime.MinValue))
        AddTableRow("Pickup ETA:",
          job.Job[1].Time.ArriveTime.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond));
      else
        AddTableRow("Pickup ETA:", "");

      if (!job.Job[1].Time.DepartTime.Equals(DateTime.MinValue))
        AddTableRow("Delivery ETA:",
          job.Job[1].Time.DepartTime.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond));
      else
        AddTableRow("Delivery ETA:", "");

      // An empty row acts as a visual spacer.
      AddTableRow("", "");


      // When the job carries container info, one row lists all container titles comma-joined and
      // that single info block follows. Otherwise each container action gets its own number row,
      // its info if present, and a spacer.
      if ((job.Job as GenericProtocol.Logistics.Jobs.Container.ContainerJob).ContainerInfo != null)
      {
        AddTableRow("Container No:", FormatContainers(job));
        AddContainer((job.Job as GenericProtocol.Logistics.Jobs.Container.ContainerJob).ContainerInfo);
      }
      else
      {
        foreach (ContainerLegAction containerLegAction in job.JobContainers)
        {
          AddTableRow("Container No:", containerLegAction.Title);
          if (containerLegAction.ContainerInfo != null)
            AddContainer(containerLegAction.ContainerInfo);
          AddTableRow("", "");
        }
      }
    }


    private void AddContainer(Container c)
    {
      AddTableRow("Container Refs:", FormatContainerRefs(c));

      AddTableRow("Customer:", c.Customer);
      AddTableRow("Consignee:", c.Consignee);
      AddTableRow("Customer Ref:", c.CustomerRef);
      AddTableRow("ISO Code:", c.IsoCode);
      AddTableRow("Type Size:", c.TypeSize);
      // For example, a weight of 24000 shows as "24000 Kg".
      AddTableRow("Weight:", String.Format("{0} Kg", c.Weight));
      AddTableRow("POD Required:", c.PodRequired.ToString());
      AddTableRow("Movement Code:", c.MovementCode);
      AddTableRow("Seal Number:", c.SealNo);
      AddTableRow("Cargo Type:", c.CargoType);
      AddTableRow("Job Type:", c.ShipmentType);
      AddTableRow("Time Slot:", c.TimeSlot);
      AddTableRow("Vessel Name:", c.Vessel);
      AddTableRow("Vessel Id:", c.VesselId);
      AddTableRow("Voyage:", c.Voyage);
      AddTableRow("Shipping Agent:", c.ShippingAgent);

      AddTableRow("Cargo Detail:", "");
      AddTableRow("  Consignee:", c.Cargo.ConsigneeName);
      AddTableRow("  Consignee Code:", c.Cargo.ConsigneeCode);
      AddTableRow("  Qunatity:", c.Cargo.Quantity.ToString());
      AddTableRow("  Units:", c.Cargo.Units);
      AddTableRow("  Volume:", c.Cargo.Volume);
      AddTableRow("  Weight:", c.Cargo.Weight);
      AddTableRow("  Imo Code:", c.Cargo.ImoCode);
      AddTableRow("  Un Code:", c.Cargo.UnCode);
      AddTableRow("  Consignment No:", c.Cargo.ConsignmentNo);
      AddTableRow("  Batch No:", c.Cargo.BatchNo);
      AddTableRow("  Po No:", c.Cargo.PoNo);
      AddTableRow("  Master HBL No:", c.Cargo.MasterHousebillNumber);
      AddTableRow("  HBL No:", c.Cargo.HousebillNumber);
      AddTableRow("  Marks:", c.Cargo.MarksAndNumbers);
      AddTableRow("  Remarks:", c.Cargo.Remarks);
      AddTableRow("  No Pallets:", c.Cargo.NumberOfPallets.ToString());
      AddTableRow("  Shipper Inv:", c.Cargo.ShipperInvNo);
    }


    private string FormatContainers(ShellContainerJob job)
    {
      StringBuilder sb = new StringBuilder();
      // Despite its name, the flag is false until the first title is written, so a separator goes
      // before every item except the first. A, B, C gives "A, B, C", and no containers gives "".
      bool isFirst = false;
      foreach (ILegAction containerLegAction in job.JobContainers)
      {
        if (isFirst)
          sb.Append(", ");
        sb.Append(containerLegAction.Title);
        isFirst = true;
      }

      return sb.ToString();
    }


    private string FormatContainerRefs(Container c)
    {
      // Joins the references the same way as FormatContainers; an empty list yields "".
      StringBuilder sb = new StringBuilder();
      bool isFirst = false;
      foreach (string containerRef in c.ContainerRefs)
      {
        if (isFirst)
          sb.Append(", ");
        sb.Append(containerRef);
        isFirst = true;
      }

      return sb.ToString();
    }


    private void AddTableRow(string label, string value)
    {
      var tr = new TableRow(_activity);
      var tv1 = new TextView(_activity);
      tv1.Text = label;
      var lp = new TableRow.LayoutParams();
      // The right margin of the label column, in pixels, keeps the label apart from the value.
      lp.RightMargin = 10;
      tv1.LayoutParameters = lp;
      tr.AddView(tv1);
      var tv2 = new TextView(_activity);
      tv2.Text = value;
      tr.AddView(tv2);
        // Dynamically add your TableRow to your TableLayout
      _table.AddView(tr);
    }
  }
}
