/*
 * Keeps an in-memory list of profile credentials in step with a credentials service and runs a
 * yes/no confirmation before deleting the selected credential. Loading replaces the list and
 * raises a change notification; saving and deleting go to the service first and then adjust the
 * cached list inside a continuation, matching entries by Key. AskSingleQuestion hands a question
 * to the shared QuestionsViewModel, whose answer comes back through SingleQuestionAnswered and is
 * then forwarded to OnQuestionAnswered subscribers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
  public class ProfileCredentialsViewModel : ViewModelBase
  {
    /// <summary>
    /// The numeric value doubles as the question id, which SingleQuestionAnswered casts back to
    /// this enum.
    /// </summary>
    public enum ProfileCredentialsQuestions
    {
      ConfirmDeleteCredential = 0,
    }

    public delegate void OnQuestionAnswer(ProfileCredentialsQuestions question, string answer);
    public event OnQuestionAnswer OnQuestionAnswered;

    readonly IProfileCredentialsService _service;

    private List<ProfileCredential> _profileCredentials;
    private ProfileCredential _selectedProfileCredential;

    #region Constructor / Properties

    public ProfileCredentialsViewModel()
    {
      _service = ServiceContainer.Resolve<IProfileCredentialsService>();
    }

    public List<ProfileCredential> ProfileCredentials
    {
      get { return _profileCredentials; }
      set
      {
        _profileCredentials = value;
        OnPropertyChanged("ProfileCredentials");
      }
    }
    public ProfileCredential SelectedProfileCredential
    {
      get
      {
        return _selectedProfileCredential;
      }

      set 
      {
        // Clearing the selection notifies only when something was selected before.
        if (value == null && _selectedProfileCredential == null) return;
        if (value == null && _selectedProfileCredential != null)
        {
          _selectedProfileCredential = null;
          OnPropertyChanged("SelectedProfileCredential");
          return;
        }

        // Selections are compared by Key, so assigning a different object with the same Key keeps
        // the old object and raises no notification.
        if (_selectedProfileCredential == null || _selectedProfileCredential.Key != value.Key)
        {
          _selectedProfileCredential = value;
          if (_selectedProfileCredential != null)
            OnPropertyChanged("SelectedProfileCredential");
        }
      }
    }

    #endregion

    public Task LoadProfileCredentialsAsync()
    {
      // Reading t.Result rethrows a failed load from the returned task, leaving the list
      // unchanged.
      return _service.GetProfileCredentialsAsync(new CancellationToken(false))
        .ContinueWith(t => ProfileCredentials=t.Result);
    }

    public Task SaveProfileCredentialAsync(ProfileCredential profileCredential)
    {
      //we dont want to add a profile if it already exists so lets check
      var profile = _profileCredentials != null ? _profileCredentials.Find(p => p.Key == profileCredential.Key) : null;
      // For example, if Key "A" is already cached with Id 7, the incoming credential takes Id 7,
      // so it is saved as an update and not appended again.
      if (profile != null) profileCredential.Id = profile.Id; //found in existing profiles list, so update it instead ;)

      // Captured before the call so the continuation knows whether to append, whatever the service
      // does to Id.
      bool newProfile = profileCredential.Id == 0;
      return _service.SaveProfileCredentialAsync(profileCredential, new CancellationToken(false))
        .ContinueWith(t =>
        {
          // Rethrows a failed save so the cache is left untouched.
          t.GetAwaiter().GetResult();
          if (newProfile)
          {
            if (_profileCredentials == null)
              _profileCredentials = new List<ProfileCredential>();
            // The cache grows without raising a ProfileCredentials notification.
            _profileCredentials.Add(profileCredential);
          }
        });


    }

    public Task DeleteProfileCredentialAsync(ProfileCredential profileCredential)
    {
      // The local entry is removed by Key after the service call completes successfully; a failed
      // call is rethrown from the returned task.
      return _service.DeleteProfileCredentialAsync(profileCredential, new CancellationToken(false))
        .ContinueWith(t =>
        {
          t.GetAwaiter().GetResult();
          if (_profileCredentials != null)
          {
            var profile = _profileCredentials.Find(p => p.Key == profileCredential.Key);
            if (profile != null)
              _profileCredentials.Remove(profile);
          }
        });

    }

    public Task DeleteAllProfileCredentialsAsync()
    {
      return _service.DeleteAllProfileCredentialsAsync(new CancellationToken(false))
        .ContinueWith(t =>
        {
          if (_profileCredentials != null)
            _profileCredentials.Clear();
        });
    }

    public void AskSingleQuestion(ProfileCredentialsQuestions questionType)
    {
      QuestionItem questionItem = null;
      string title = null;

      switch (questionType)
      {
        case ProfileCredentialsQuestions.ConfirmDeleteCredential:
          // The question id carries the enum value so the callback can tell which question it
          // answers.
          questionItem = new QuestionItem((int)questionType, "Do you want to delete this credential?", QuestionTypes.YesNo);
          title = "Deleting Credential";
          break;
      }
      if (questionItem != null)
      {
        var questionTag = new QuestionTag(questionItem, null, 1)
                            {
                              QuestionTitle = title
                            };
        ServiceContainer.Resolve<QuestionsViewModel>()
          .AnswerSingleQuestion(questionTag, SingleQuestionAnswered, null, null);
      }
    }

    private void SingleQuestionAnswered(Answer answer)
    {
      var profileCredQuestion = (ProfileCredentialsQuestions)answer.QuestionId;
      switch (profileCredQuestion)
      {
        case ProfileCredentialsQuestions.ConfirmDeleteCredential:
          // Only an exact "Y" deletes, and the Wait blocks the callback until the service call and
          // cache removal are done, so the status text follows a finished delete and a failure
          // surfaces here as an exception.
          if (answer.QuestionAnswer.Equals("Y") && SelectedProfileCredential != null)
          {
            DeleteProfileCredentialAsync(SelectedProfileCredential).Wait();
            ServiceContainer.Resolve<StatusBarViewModel>().UpdateStatusText("Credential Deleted", true);
          }
          break;
      }
      // Subscribers are told of every answer, including "N", after any delete has finished.
      if (OnQuestionAnswered != null)
        OnQuestionAnswered.Invoke((ProfileCredentialsQuestions)answer.QuestionId, answer.QuestionAnswer);
    }
  }
}
