/*
 * A landscape screen that captures a signature on a SignaturePadView for a trip checklist or for a
 * question. TripViewModel's state and stage choose the title, the buttons and the About menu's
 * visibility, and QuestionsViewModel.SignatureSavesAnswers also affects the buttons. On save, a
 * non-blank pad is drawn to a bitmap whose bytes go to the trip at the Signature stage and to the
 * current answered question otherwise; the matching view model is then advanced and the screen
 * returns Result.Ok. Back also steps a view model back and returns Ok, while Cancel returns
 * Result.FirstUser.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using SignaturePad;
using Android.Graphics;
using Android.Util;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Activities
{
  [Activity (ScreenOrientation=Android.Content.PM.ScreenOrientation.SensorLandscape)]
  public class SignatureActivity : BaseActivity
  {
    /// <summary>Request codes callers start this screen with; the result goes back by request code.</summary>
    public enum RequestCodes { SignatureForQuestionlist }

    private SignaturePadView _signatureView;
    private IMenu _menu;

    private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
    private readonly QuestionsViewModel _questionsViewModel = ServiceContainer.Resolve<QuestionsViewModel>();
    private readonly TripViewModel _tripViewModel = ServiceContainer.Resolve<TripViewModel>();

    #region Protected members

    protected override void OnCreate(Bundle bundle)
    {
      RequestWindowFeature(WindowFeatures.IndeterminateProgress); 
      base.OnCreate(bundle);
      SetProgressBarIndeterminateVisibility(false);

      SetMainContentLayout(Resource.Layout.SignatureLayout);

      // The cast requires the view with id sigImage to be a SignaturePadView; any other view type
      // throws an InvalidCastException here.
      _signatureView = (SignaturePadView) FindViewById(Resource.Id.sigImage);
      
      _signatureView.BackgroundColor = Color.White;
      _signatureView.StrokeColor = Color.Black;
      _signatureView.StrokeWidth = 3f;
      _signatureView.SignaturePrompt.SetTextSize(ComplexUnitType.Sp, 6f);
      // The pad's own clear label is hidden because a Clear button is added to the button bar
      // instead.
      _signatureView.ClearLabel.Visibility = ViewStates.Invisible;
      
      var tvTitle = FindViewById<TextView>(Resource.Id.tvTitle);

      // A title is set only in PreTrip or PostTrip at the Signature or NonTemplate stage; every
      // other combination keeps the layout's title.
      if (_tripViewModel.CurrentTripState == TripViewModel.TripState.PreTrip &&
        (
          _tripViewModel.CurrentTripStage == TripViewModel.TripStage.Signature ||
          _tripViewModel.CurrentTripStage == TripViewModel.TripStage.NonTemplate
        ))
      {
        tvTitle.Text = "Sign and confirm your pre trip checklist below:";
      }
      else if (_tripViewModel.CurrentTripState == TripViewModel.TripState.PostTrip &&
        (
          _tripViewModel.CurrentTripStage == TripViewModel.TripStage.Signature ||
          _tripViewModel.CurrentTripStage == TripViewModel.TripStage.NonTemplate
        ))
      {
        tvTitle.Text = "Sign and confirm your post trip checklist below:";
      }

      RunOnUiThread(() => SetTitleTypeface(tvTitle));

      // The first matching branch wins. A Question stage gives Next and Back even when
      // SignatureSavesAnswers is set. The Signature stage, or SignatureSavesAnswers, gives Finish
      // and Back; Inspection gives Next alone; anything else gives Save. Clear is always added,
      // and Cancel everywhere except PostTrip. For example, PostTrip at the Signature stage shows
      // Finish, Back and Clear.
      _buttonsViewModel.RefreshUI(() =>
      {
        _buttonsViewModel.ClearButtons();
        if (_tripViewModel.CurrentTripStage == TripViewModel.TripStage.Question)
        {
          _buttonsViewModel.AddButton("Next", Resource.Drawable.nextarrow, Save_Clicked);
          _buttonsViewModel.AddButton("Back", Resource.Drawable.prev, BackPressed);
        }
        else if (_tripViewModel.CurrentTripStage == TripViewModel.TripStage.Signature || _questionsViewModel.SignatureSavesAnswers)
        {
          _buttonsViewModel.AddButton("Finish", Resource.Drawable.nextarrow, Save_Clicked);
          _buttonsViewModel.AddButton("Back", Resource.Drawable.prev, BackPressed);
        }
        else if (_tripViewModel.CurrentTripStage == TripViewModel.TripStage.Inspection)
        {
          _buttonsViewModel.AddButton("Next", Resource.Drawable.nextarrow, Save_Clicked);
        }
        else
        {
          _buttonsViewModel.AddButton("Save", Resource.Drawable.save, Save_Clicked);
        }
        _buttonsViewModel.AddButton("Clear", Resource.Drawable.refresh, Clear_Clicked);

        if (_tripViewModel.CurrentTripState != TripViewModel.TripState.PostTrip)
          _buttonsViewModel.AddButton("Cancel", Resource.Drawable.cancel, Cancel_Clicked);
      });
      
      SetStatusIcon();

    }

	  protected override void OnResume()
		{
			base.OnResume();
			// The button bar is shown again on every resume, and the About item is updated in case
			// the trip state changed.
			_buttonsViewModel.ButtonsVisible = true;
			SetActionMenus();
		}
    #endregion Protected members

    #region Action Bar

    public override bool OnCreateOptionsMenu(IMenu menu)
    {
			MenuInflater.Inflate(Resource.Menu.MenuStandard, menu);
			SetStatusIcon();
			// The menu is kept so that SetActionMenus can change it later. OnResume can run before
			// the menu exists, which is why SetActionMenus checks for null.
			_menu = menu;
			SetActionMenus();
      return true;
    }

		public override bool OnOptionsItemSelected (IMenuItem item)
		{
			if (item.ItemId == Android.Resource.Id.Home)
			{
        // The Up button uses the same path as the back key, so the view model steps back before
        // the screen closes.
        BackPressed(this, null);
        return true; 
			}
			else if (item.ItemId == Resource.Id.menuStandardItemAbout)
      {
        var intent = new Intent (this, typeof(AboutActivity));
        StartActivityForResult(intent, 0);

        return true;
      }
      else if (item.ItemId == Resource.Id.menuStandardItemLogout)
      {
        Logout(true);
      }

     	// Logout and unknown items fall through to false, and the base handler is never consulted.
     	return false;
		}
    #endregion Action Bar
    
    public override void OnBackPressed()
    {
      // The hardware back key goes through BackPressed, so it never closes the screen without
      // stepping a view model back.
      BackPressed (this, null);
    }

	  public override void ResetToSummary()
	  {
	    var resultIntent = new Intent();

      // Ok is set before the base reset, so the caller sees Ok if the base finishes this activity.
      SetResult(Result.Ok, resultIntent);

			base.ResetToSummary ();
	  }

    #region Events

    private void Save_Clicked(object sender, System.EventArgs e)
    {
      // On a blank pad the user is prompted, and no result is set and the screen stays open.
      if (!_signatureView.IsBlank)
      {
        SaveSig();

        var resultIntent = new Intent();

        SetResult(Result.Ok, resultIntent);

        Finish();
      }
      else
      {
        Message("PLEASE SIGN", "Please sign screen");
      }
    }

    private void Clear_Clicked(object sender, System.EventArgs e)
    {
      _signatureView.Clear();
    }

    private void Cancel_Clicked(object sender, System.EventArgs e)
    {
      var resultIntent = new Intent();

      // FirstUser is the code that marks a cancel, unlike Save and Back, which both return Ok.
      SetResult(Result.FirstUser, resultIntent);

      Finish();
    }

		private void BackPressed(object sender, System.EventArgs e)
		{
		  // Only the trip's Signature stage steps the trip back; every other stage steps the
		  // questions back.
		  if (_tripViewModel.CurrentTripStage == TripViewModel.TripStage.Signature)
				_tripViewModel.BackButtonPressed();
		  else
				_questionsViewModel.BackButtonPressed();
		
			var resultIntent = new Intent ();
			SetResult (Result.Ok, resultIntent);

			Finish ();
		}
    #endregion Events

    #region Privates
    private void SaveSig()
    {
      // The signature is always drawn as black strokes on white at a fixed 500 by 250 size,
      // whatever the pad's size on screen.
      Bitmap _sigBitmap = _signatureView.GetImage(Color.Black, Color.White, new System.Drawing.SizeF(500, 250), false, true);

      // The signature is stored before the view model is advanced, and the same stage test chooses
      // both where it goes and which view model moves on.
      if (_tripViewModel.CurrentTripStage == TripViewModel.TripStage.Signature)
        _tripViewModel.SaveSignature (_sigBitmap.ToByteArray ());
      else
        _questionsViewModel.CurrentQuestionAnswered.Signature = _sigBitmap.ToByteArray ();

      // The bitmap's pixels are released after ToByteArray has produced the bytes; the bitmap must
      // not be used after this call.
      _sigBitmap.Recycle();

      // At the Signature stage the trip moves to its next step. Otherwise, SignatureSavesAnswers
      // chooses between saving the answers and moving to the next question.
      if (_tripViewModel.CurrentTripStage == TripViewModel.TripStage.Signature)
        _tripViewModel.NextButtonPressed ();
      else if (_questionsViewModel.SignatureSavesAnswers)
        _questionsViewModel.SaveButtonPressed ();
      else
        _questionsViewModel.NextButtonPressed ();
    }

		private void SetActionMenus()
		{
			// The menu is null until OnCreateOptionsMenu has run, and then this does nothing.
			if (_menu != null)
			{
				IMenuItem itemAbout = _menu.FindItem (Resource.Id.menuStandardItemAbout);

				// The About item is hidden during PostTrip and shown in every other trip state.
				if (_tripViewModel.CurrentTripState == TripViewModel.TripState.PostTrip)
				{
					itemAbout.SetVisible (false);
				}
				else
				{
					itemAbout.SetVisible (true);
				}
			}
		}
    #endregion Privates
  }
}
