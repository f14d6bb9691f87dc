/*
 * Caches the list of profiles from a profile service and wraps the service calls that save and
 * delete profiles and their Override settings. Loading blocks for up to three seconds in the
 * constructor, and again in the Profiles getter whenever the list is still null; the setter clears
 * IsBusy and notifies. Some members raise notification names such as "StopExistingProfile" and
 * "SelectedProfileUpdated" that carry no property value of their own. GetCurrentProfileMinVersion
 * reads the selected profile's overrides to find a minimum version, and the question helpers
 * confirm deletion of EditProfile through the shared QuestionsViewModel.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
  public class  ProfilesViewModel : ViewModelBase, IProfilesViewModel
  {
    public enum ProfilesQuestions
    {
      ConfirmDeleteProfile = 0,
    }

    public delegate void OnQuestionAnswer(ProfilesQuestions question, string answer);
    public event OnQuestionAnswer OnQuestionAnswered;

    private ILog _log = LogManager.GetLogger(typeof(ProductsViewModel));
    readonly IProfileService _service;

    private List<Profile> _profiles;
    private Profile _selectedProfile;
    private Profile _editProfile;

    #region Constructor / Properties

    public ProfilesViewModel()
    {
      _service =
        ServiceContainer.Resolve<IProfileService>();


      // Wait(3000) returns false on timeout without cancelling, so the load may finish later and
      // set Profiles then; a load that fails within that time throws from here.
      LoadProfilesAsync().Wait(3000);
    }

    public List<Profile> Profiles
    {
      get
      {
        // A load still running after three seconds leaves _profiles null, so this read returns
        // null and the next read starts another load.
        if (_profiles == null)
          LoadProfilesAsync().Wait(3000);
        return _profiles;
      }
      set
      {
        _profiles = value;
        IsBusy = false;
        OnPropertyChanged("Profiles");
      }
    }
    public virtual Profile SelectedProfile
    {
      get
      {
        return _selectedProfile;
      }

      set
      {
        // StopExistingProfile is raised only when a profile was already selected, before the new
        // one is stored; the first selection raises only SelectedProfile.
        if (_selectedProfile != null)
        {
          OnPropertyChanged("StopExistingProfile");
        }
        
        _selectedProfile = value;
        OnPropertyChanged("SelectedProfile");
      }
    }

    public Profile EditProfile
    {
      get
      {
        return _editProfile;
      }
      set
      {
        _editProfile = value;
      }
    }

    #endregion

    public Task LoadProfilesAsync()
    {
      return _service.GetProfilesAsync(new CancellationToken(false))
        .ContinueWith(t => Profiles=t.Result);
    }

    public Task <Profile> SaveProfileAsync(Profile profile)
    {
      bool newProfile = profile.Id == 0;
      return _service.SaveProfileAsync(profile, new CancellationToken(false))
        .ContinueWith(t =>
        {
          // A failed save is rethrown from the returned task; an insert sets the new Id itself.
          t.Wait();

          // When the cache was never loaded, saving a new profile replaces null with an empty
          // list.
          if (newProfile && _profiles == null)
              _profiles = new List<Profile>();

          _log.DebugFormat("Saved profile {0}, id {1}", profile.Title, profile.Id);

          return profile;
        });


    }

    public Task<Override> SaveOverrideAsync(Override item)
    {
      bool newItem = item.Id == 0;
      // The service result is taken as the new record's Id and copied only for a new item; reading
      // t.Result also rethrows a failed save.
      return _service.SaveOverrideAsync(item, new CancellationToken(false))
        .ContinueWith(t =>
        {
          if (newItem)
            item.Id = t.Result;
          return item;
        });
    }

    public Task<List<Override>> GetProfileOverridesAsync(Profile profile)
    {
      // The continuation passes the result through and rethrows a failure.
      return _service.GetProfileOverridesAsync(profile, new CancellationToken(false))
              .ContinueWith(t => t.Result);
    }

    public Task DeleteProfileAsync(Profile profile)
    {
      return _service.DeleteProfileAsync(profile, new CancellationToken(false))
        .ContinueWith(t =>
        {
          // Rethrows a failed delete; the profile is then removed from the cache by equality, so
          // it must be the cached object or compare equal to it.
          t.Wait();
          if (_profiles != null)
            _profiles.Remove(profile);
        });
      
    }

    public Task DeleteAllProfileAsync()
    {
      return _service.DeleteAllProfilesAsync(new CancellationToken(false))
        .ContinueWith(t =>
        {
          if (_profiles != null)
            _profiles.Clear();
        });
    }

    public Task DeleteOverrideAsync(Override item)
    {
      // Passed straight to the service, with no cache to update.
      return _service.DeleteOverrideAsync(item, new CancellationToken(false));
    }

    public Task DeleteAllOverridesAsync()
    {
      return _service.DeleteAllOverridesAsync(new CancellationToken(false));
    }

    public void SelectedProfileUpdated()
    {
      OnPropertyChanged("SelectedProfileUpdated");
    }

    public void SelectedProfileRegistered()
    {
      OnPropertyChanged("SelectedProfileRegistered");
    }

    public Tuple<int,int> GetCurrentProfileMinVersion
    {
        get
        {
            // Attempt to find the minimum version Override setting
            // If Not Configured return 0.0
            if (_selectedProfile != null)
            {
                try
                {
                    // Blocks the caller on the service call, so this getter is synchronous even
                    // though the service is not.
                    var t = GetProfileOverridesAsync(_selectedProfile);
                    t.Wait();
                    var overrides = t.Result;

                    if (overrides != null)
                    {
                        foreach (Override o in overrides)
                        {
                            // The first override named exactly "MinimumVersion" is used; its value
                            // is split on dots, so "2.5" gives (2, 5) and "3.1.4" gives (3, 1).
                            if (o.Name.Equals("MinimumVersion"))
                            {
                                // A value without a dot or with non-numeric parts throws here, is
                                // logged below, and the property falls back to (0, 0).
                                int minMajor = int.Parse(o.Value.Split('.')[0]);
                                int minMinor = int.Parse(o.Value.Split('.')[1]);

                                return new Tuple<int, int>(minMajor,minMinor);
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                   // Failures from the service call land here too, wrapped by Wait.
                   _log.ErrorFormat("Error finding Override 'Minimum Version' - {0}",ex.Message);
                }
                
            }
                

            return new Tuple<int, int>(0,0);
        }
    }

    #region Single Question Popup Handling

      public void AskSingleQuestion(ProfilesQuestions questionType)
    {
      QuestionItem questionItem = null;
      string title = null;

      switch (questionType)
      {
        case ProfilesQuestions.ConfirmDeleteProfile:
          questionItem= new QuestionItem((int)questionType, "Do you want to delete this Profile?", QuestionTypes.YesNo);
          title = "Deleting Profile";
          break;
      }
      if (questionItem!=null)
      {
        var questionTag = new QuestionTag(questionItem, null, 1)
                            {
                              QuestionTitle = title
                            };
        // The enum value travels as the question id so SingleQuestionAnswered can map the answer
        // back.
        ServiceContainer.Resolve<QuestionsViewModel>()
          .AnswerSingleQuestion(questionTag, SingleQuestionAnswered, null, null);
      }
    }

    private void SingleQuestionAnswered(Answer answer)
    {
      var profileCredQuestion = (ProfilesQuestions) answer.QuestionId;
      switch (profileCredQuestion)
      {
        case ProfilesQuestions.ConfirmDeleteProfile:
          // Deletes EditProfile, not SelectedProfile, so callers set EditProfile before asking.
          if (answer.QuestionAnswer.Equals("Y") && EditProfile != null)
          {
            // Not awaited, so the OnQuestionAnswered handlers can run before the delete finishes.
            // The status text is set only once the delete has succeeded.
            DeleteProfileAsync(EditProfile).ContinueWith(t =>
            {
              if (t.IsFaulted || t.IsCanceled)
              {
                _log.ErrorFormat("Error deleting profile - {0}", t.Exception != null ? t.Exception.Message : "cancelled");
                return;
              }
              ServiceContainer.Resolve<StatusBarViewModel>().UpdateStatusText("Profile Deleted", true);
            });
          }
          break;
      }
      if (OnQuestionAnswered != null)
        OnQuestionAnswered.Invoke((ProfilesQuestions)answer.QuestionId, answer.QuestionAnswer);
    }

    #endregion
  }
}
