/*
 * Detail and action screen for the selected leg of a container job, building on
 * LegDetailsFragment's table, action button, title and image list. InitialiseFragment scans the
 * leg's actions to find its question action and the containers assigned to it. UpdateGui rebuilds
 * the table from leg status and container state, adding container rows, Add/Confirm buttons,
 * questions, mass and photos. ActionClick moves the leg through Arrive, Start and Complete, each
 * guarded by checks. Adding or confirming containers and confirming a bulk run are handed to
 * QuestionFragment through AskSingleQuestion, and the bulk-run answer arrives through
 * OnQuestionAnswered, subscribed from attach to detach.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Android.App;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using log4net;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Container;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Views;


namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{

  public class ContainerLegDetailsFragment : LegDetailsFragment
  {
    private readonly ILog _log = LogManager.GetLogger(typeof (ContainerLegDetailsFragment));
    private readonly Locality locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;
    /// <summary>
    /// Containers the job assigns to this leg, filled by InitialiseFragment. Their count caps how
    /// many new containers may be entered and confirmed.
    /// </summary>
    private List<ContainerLegAction> _containers;
    private QuestionAction _questionsAction;
    private QuestionCompletedAction _questionsCompletedAction;


    public override void OnAttach(Activity activity)
    {
      base.OnAttach(activity);
      _jobsViewModel.OnQuestionAnswered += ViewModel_OnQuestionAnswered;
    }


    public override void OnDetach()
    {
      base.OnDetach();
      _jobsViewModel.OnQuestionAnswered -= ViewModel_OnQuestionAnswered;
    }


    public override void OnResume()
    {
      base.OnResume();
    }


    protected override void UpdateGui()
    {
      // The base update runs first; the table is then cleared and rebuilt entirely here.
      base.UpdateGui();

      UpdateActionText();
      _table.RemoveAllViews();

      var job = _jobsViewModel.SelectedJob as ShellContainerJob;
      var leg = _jobsViewModel.SelectedLeg;

      AddTableRow("Release:", job.Release);
      AddTableRow("Location:", leg.Location.Name);
      AddTableRow("Address:", leg.Location.Address);
      if (!string.IsNullOrEmpty(leg.Location.ContactName))
      {
        AddTableRow("Contact:", leg.Location.ContactName);
      }
      // Unlike the job details screen, unset times (DateTime.MinValue) get no row at all.
      if (!leg.Time.ArriveTime.Equals(DateTime.MinValue))
        AddTableRow("Arrive Time:",
          leg.Time.ArriveTime.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond));
      if (!leg.Time.DepartTime.Equals(DateTime.MinValue))
        AddTableRow("Depart Time:",
          leg.Time.DepartTime.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond));
      if (!string.IsNullOrEmpty(leg.Notes))
      {
        AddTableRow("Notes:", leg.Notes);
      }


      var addContainers = true;

      // There are three cases. A non-bulk leg that is not editable lists its assigned container
      // titles read-only and later gets only a Confirm button. A non-bulk leg with no new
      // containers shows an empty Containers row. Otherwise the entered NewContainers are listed,
      // each with a delete icon unless the leg is already confirmed.
      if (!job.IsBulkRun && !job.IsLegEditable(leg.LegId))
      {
        //assigned has containers
        var firstContainerRow = true;
        addContainers = false;
        foreach (ILegAction containerLegAction in _containers)
        {
          if (firstContainerRow)
          {
            firstContainerRow = false;
            AddTableRow("Containers:", containerLegAction.Title);
          }
          else
            AddTableRow("", containerLegAction.Title);
        }
      }
      else if (!job.IsBulkRun &&  job.NewContainers.Count == 0)
        AddTableRow("Containers:", "");
      else
      {
        var firstContainerRow = true;
        foreach (var c in job.NewContainers)
        {
          if (firstContainerRow)
          {
            firstContainerRow = false;
            if (job.IsContainerConfirmedForLeg(leg.LegId))
            {
              AddTableRow("Containers:", c.Container);
            }
            else
            {
              AddContainerRow("Containers:", c);
            }
          }
          else
          {
            if (job.IsContainerConfirmedForLeg(leg.LegId))
            {
              AddTableRow("", c.Container);
            }
            else
            {
              AddContainerRow("", c);
            }
          }
        }
      }

      // A confirmed leg shows a note. An unconfirmed started leg shows buttons. A leg in any other
      // status gets neither.
      if (job.IsContainerConfirmedForLeg(leg.LegId))
      {
        AddTableRow("", "Containers Confirmed");
      }
      else if (leg.Status == LegStatus.Started)
      {
        if (addContainers)
          AddContainerConfirmAddButtons();
        else
          AddContainerConfirmButton();
      }

      // Questions are passed false while the leg is started and true once it is complete;
      // otherwise they are not shown.
      if (leg.Status == LegStatus.Started && _questionsAction != null)
      {
        AddQuestions(_questionsAction, _questionsCompletedAction, false);

      }
      else if (leg.IsLegComplete && _questionsAction != null)
      {
        AddQuestions(_questionsAction, _questionsCompletedAction, true);
      }

      // The mass section appears whenever mass is not marked as not required; its flag is true
      // only for a started leg.
      if (_jobsViewModel.IsMassActionAvailable != JobsViewModel.MassRequired.No)
      {
        if (leg.Status == LegStatus.Started)
        {
          AddMass(true);
        }
        else
        {
          AddMass(false);
        }
      }

      // Photos are shown while the leg is started or complete, and the photo panel is hidden
      // otherwise.
      if (leg.Status == LegStatus.Started)
        AddPhotos(true);
      else if (leg.IsLegComplete)
      {
        AddPhotos(false);
      }
      else
        HidePhotoPanel();

      _activity.SetTypefaceToSettings(_table);

    }


    protected override void ActionClick()
    {
      try
      {
        var job = _jobsViewModel.SelectedJob as ShellContainerJob;
        var reason = string.Empty;

        // The step is chosen by matching the button text exactly, so these strings must agree with
        // whatever sets the button label.
        if (_actionButton.Text.Equals("Arrive"))
        {
          if (!job.JobAccepted)
          {
            _activity.Message("JOB NOT ACCEPTED", "You have not accepted the job");
            return;
          }

          // CanStartLeg fills reason through ref, and that text is shown when the leg may not
          // proceed.
          if (!_jobsViewModel.JobsModel.CanStartLeg(_jobsViewModel.SelectedLeg, ref reason))
          {
            _activity.Message("", reason);
            return;
          }

          job.ArrivedAtLeg(_jobsViewModel.SelectedLeg, ArriveTypes.Manual);
          UpdateActionText();
          _activity.Message("ARRIVED", "You have arrived at the leg");
        }
        else if (_actionButton.Text.Equals("Start"))
        {
          if (!_jobsViewModel.JobsModel.CanStartLeg(_jobsViewModel.SelectedLeg, ref reason))
          {
            _activity.Message("", reason);
            return;
          }

          // The completed question action is looked up again at Start, so the rebuilt questions
          // use the current record for that action ID.
          if (_questionsAction != null)
          {
            _questionsCompletedAction =
              _jobsViewModel.SelectedLeg.GetCompletedLegActionWithId(_questionsAction.LegActionId) as QuestionCompletedAction;
          }

          // The status is set before UpdateGui so that the rebuild shows the started-state
          // buttons, questions, mass and photos.
          _jobsViewModel.SelectedLeg.Status = LegStatus.Started;
          UpdateGui();
          _activity.Message("LEG STARTED", "The leg has been started");
        }
        else if (_actionButton.Text.Equals("Complete"))
        {
          if (!_jobsViewModel.JobsModel.CanStartLeg(_jobsViewModel.SelectedLeg, ref reason))
          {
            _activity.Message("", reason);
            return;
          }


          // CheckQuestionsAnswered shows its own message when it fails, so a false result simply
          // stops here.
          if (CheckQuestionsAnswered(job))
          {
            // On a bulk run, completing leg 2 first asks ConfirmBulkRun. The answer is handled in
            // ViewModel_OnQuestionAnswered rather than completing the leg here.
            if (job.IsBulkRun && _jobsViewModel.SelectedLeg.LegNumber == 2)
            {
              _jobsViewModel.AskSingleQuestion(JobsViewModel.JobQuestions.ConfirmBulkRun);
              _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
            }
            else
            {
              _jobsViewModel.CompleteSelectedLeg();
              FragmentManager.PopBackStack("Legs", 0);
            }
          }
        }
      }
      catch (Exception e)
      {
        // Any failure in the steps above is logged and its message shown, instead of propagating
        // out of the click handler.
        _log.Error(e);
        _activity.Message("ERROR", e.Message);
      }
    }


    protected override void InitialiseFragment()
    {
      // Sets the title from the leg type; other types leave the title unchanged.
      var legType = (_jobsViewModel.SelectedJob as ShellContainerJob).FindLegType(_jobsViewModel.SelectedLeg);

      switch (legType)
      {
        case LegTypes.Pickup:
          _tvTitle.Text = "Pickup Details";
          break;
        case LegTypes.Wait:
          _tvTitle.Text = "Wait Details";
          break;
        case LegTypes.Delivery:
          _tvTitle.Text = "Delivery Details";
          break;
      }

      // These fields are reset so that a reused fragment does not keep a previous leg's actions.
      // If a leg has several question actions, the last one wins.
      _questionsAction = null;
      _questionsCompletedAction = null;
      _containers = new List<ContainerLegAction>();

      foreach (ILegAction legAction in _jobsViewModel.SelectedLeg)
      {
        switch (legAction.LegActionType)
        {
          case LegActionTypes.Question:
            _questionsAction = legAction as QuestionAction;
            _questionsCompletedAction =
              _jobsViewModel.SelectedLeg.GetCompletedLegActionWithId(_questionsAction.LegActionId) as QuestionCompletedAction;
            break;

          case LegActionTypes.Container:
            _containers.Add(legAction as ContainerLegAction);
            break;
        }
      }
    }


    protected override void JobsViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
    {
      if (propertyChangedEventArgs.PropertyName.Equals("JobContainersChanged") ||
          propertyChangedEventArgs.PropertyName.Equals("JobContainersConfirmed"))
      {
        // Container changes rebuild the table on the UI thread, and the base handler still runs
        // for every property.
        Activity.RunOnUiThread(UpdateGui);
      }

      base.JobsViewModelOnPropertyChanged(sender, propertyChangedEventArgs);
    }


    private void ViewModel_OnQuestionAnswered(JobsViewModel.JobQuestions jobQuestion, string answer)
    {
      if (jobQuestion == JobsViewModel.JobQuestions.ConfirmBulkRun)
      {
        // "Y" returns to the legs list and "N" to the jobs list; any other answer, or any other
        // question, is ignored.
        if (answer == "Y")
        {
          _activity.PopBackStack("Legs");
        }
        else if (answer == "N")
        {
          _activity.PopBackStack("Jobs");
        }
      }
    }


    private void AddContainerRow(string label, ContainerData container)
    {
      var tr = new TableRow(_activity);
      var tv = new TextView(_activity);
      tv.Text = label;

      tr.AddView(tv);
      tv = new TextView(_activity);
      tv.Text = container.Container;
      tr.AddView(tv);

      var iv = new ImageView(_activity);

      var imgRes = BitmapFactory.DecodeResource(_activity.Resources, Resource.Drawable.delete);
      var img = Bitmap.CreateScaledBitmap(imgRes, 50, 50, true);
      // Both the decoded bitmap and its 50×50 scaled copy are kept in _images.
      _images.Add(imgRes);
      _images.Add(img);

      iv.SetImageBitmap(img);

      // The click removes this exact container from the job's new containers and rebuilds the
      // table.
      iv.Click += (sender, e) =>
      {
          ((ShellContainerJob)_jobsViewModel.SelectedJob).NewContainers.Remove(container);
          UpdateGui();
      };

      tr.AddView(iv);

      _table.AddView(tr);
    }


    private void AddContainerConfirmButton()
    {
      var bt = new Button(_activity);
      bt.Text = "Confirm";
      bt.Click += (sender, e) => ConfirmContainers();
      _table.AddView(bt);
    }


    private void AddContainerConfirmAddButtons()
    {
      var tr = new TableRow(_activity);
      var bt = new Button(_activity);
      bt.Text = "Add";
      bt.Click += (sender, e) => AddContainers();
      tr.AddView(bt);
      bt = new Button(_activity);
      bt.Text = "Confirm";
      bt.Click += (sender, e) => ConfirmContainers();
      tr.AddView(bt);
      _table.AddView(tr);
    }


    private void ConfirmContainers()
    {
      var job = _jobsViewModel.SelectedJob as ShellContainerJob;
      var count = job.NewContainers.Count;

      if (job.IsLegEditable(_jobsViewModel.SelectedLeg.LegId))
      {
        // On an editable leg, a partial entry is rejected: for example, 2 entered of 3 assigned.
        // Zero entered falls through to the "add a container" check below.
        if (count > 0 && count != _containers.Count)
        {
          _activity.Message("ENTER ALL CONTAINERS",
            "You haven't entered all the containers");
          return;
        }
      }
      else if (count == 0 && !job.IsBulkRun)
        count = _containers.Count;

      if (count == 0)
      {
        _activity.Message("ADD CONTAINER", "Please add a container");
        return;
      }

      _jobsViewModel.AskSingleQuestion(JobsViewModel.JobQuestions.ConfirmContainersForLeg);
      _activity.ReplaceContentFragment(new QuestionFragment(), "Question");

    }


    private void AddContainers()
    {
      var shellJob = _jobsViewModel.SelectedJob as ShellContainerJob;

      // A bulk run asks for a whole list. Otherwise containers are added one at a time until the
      // assigned count is reached; for example, with 3 of 3 entered the user is told the limit.
      if (shellJob.IsBulkRun)
      {
        _jobsViewModel.AskSingleQuestion(JobsViewModel.JobQuestions.AddContainerList);
        _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
      }
      else if (shellJob.NewContainers.Count == _containers.Count)
      {
        _activity.Message("", string.Format("You can only pickup {0} containers for this leg", _containers.Count));
      }
      else
      {
        _jobsViewModel.AskSingleQuestion(JobsViewModel.JobQuestions.AddContainer);
        _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
      }
    }


    private bool CheckQuestionsAnswered(ShellContainerJob job)
    {
      // Completion requires, in order, confirmed containers, then all questions answered (checked
      // only when the question list ID is above 0), then a mass declaration. The first one that
      // fails shows its message.
      if (!job.IsContainerConfirmedForLeg(_jobsViewModel.SelectedLeg.LegId))
      {
        _activity.Message("CONFIRM CONTAINERS", "Please confirm containers");
        return false;
      }

      if (_questionsCompletedAction != null)
      {
        if (_questionsCompletedAction.AnsweredQuestions.QuestionListId.Id > 0)
        {
          var checkAllQuestionsAnswered = ServiceContainer.Resolve<QuestionsViewModel>().CheckAllQuestionsAnswered();
          // A non-null result is the message describing what is still unanswered.
          if (checkAllQuestionsAnswered != null)
          {
            _activity.Message("", checkAllQuestionsAnswered);
            return false;
          }
        }
      }

      if (!_jobsViewModel.HasMassDecBeenMade)
      {
        _activity.Message("MASS DECLARATION", "Please complete a mass declaration");
        return false;
      }

      return true;
    }
  }


}
