/*
 * Shows and edits a pallet transfer as three nested screens whose state lives in a shared
 * PalletTransferViewModel: the transfer header with its booking refs, one booking ref with its
 * pallets, and one pallet. The model's View value decides what UpdateButtons and UpdateUI build.
 * The navigation and CRUD methods change View or the selected items, then call both methods to
 * rebuild the screen. Editing a field hands off to QuestionFragment through AskSingleQuestion.
 * When that returns, OnResume either re-asks a pending question or redraws and restores the saved
 * scroll position.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using log4net;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{
	public class PalletTransferFragment : Fragment
	{
		/// <summary>
		/// Resolved from ServiceContainer at construction; View, the selections and
		/// LastScrollerYPosition are read and written on the view model, not kept in this fragment.
		/// </summary>
		private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
		protected readonly JobsViewModel _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();
		protected readonly PalletTransferViewModel _palletTransferViewModel = ServiceContainer.Resolve<PalletTransferViewModel>();
		/// <summary>
		/// Set in OnAttach by a cast; every row, message and navigation call goes through it, so
		/// the host must be a BaseActivity.
		/// </summary>
		private BaseActivity _activity;
		private readonly ILog _log = LogManager.GetLogger(typeof(PalletTransferFragment));
		/// <summary>
		/// Looked up on the activity rather than this fragment's view, and may be null; every use
		/// checks for null first.
		/// </summary>
		protected ScrollView _scroller;

		/// <summary>
		/// Anchor that UpdateUI fills with rows; UpdateUI does nothing while it is still null.
		/// </summary>
		private LinearLayout _layout;

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			return inflater.Inflate(Resource.Layout.QuestionsWithButtonsFragmentLayout, container, false);
		}

		public override void OnViewCreated(View view, Bundle savedInstanceState)
		{
			var tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
			tvTitle.Text = "Pallet Transfer";
			_activity.RunOnUiThread(() => _activity.SetTitleTypeface(tvTitle));

            _layout = view.FindViewById<LinearLayout>(Resource.Id.questionsWithButtonsFieldsAnchor);
            _scroller = Activity.FindViewById<ScrollView>(Resource.Id.scrollView);
        }

        public override void OnResume()
		{
			base.OnResume();

			// Subscribed here and removed in OnPause, so job deletions and reloads are handled
			// only while this screen is resumed.
			_jobsViewModel.PropertyChanged += JobsViewModelOnPropertyChanged;

            // A QuestionToAsk other than None means a question is still pending, so it is asked
            // again and QuestionFragment replaces this screen instead of drawing it.
            if (_palletTransferViewModel.QuestionToAsk != PalletTransferViewModel.PalletTransferQuestions.None)
            {
                _palletTransferViewModel.AskSingleQuestion(_palletTransferViewModel.QuestionToAsk);
                _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
            }
            else
            {
                UpdateButtons();
                UpdateUI();

                if (_scroller != null)
                {
                    // -1 means no saved position. A tapped row saves ScrollY, for example 340;
                    // here it is read once and reset to -1, so later resumes do not scroll again.
                    if (_palletTransferViewModel.LastScrollerYPosition > -1)
                    {
                        var yPos = _palletTransferViewModel.LastScrollerYPosition;
                        _palletTransferViewModel.LastScrollerYPosition = -1;

                        // Post defers the scroll until after the rows just added by UpdateUI have
                        // been laid out.
                        _scroller.Post(() => _scroller.ScrollTo(0, yPos));
                    }
                    _scroller.Visibility = ViewStates.Visible;
                }
            }
		}

		public override void OnAttach(Activity activity)
		{
			base.OnAttach(activity);

            _activity = activity as BaseActivity;

			// Unlike the job subscription, this one spans attach to detach rather than resume to
			// pause.
			_palletTransferViewModel.OnQuestionAnswered += _palletTransferViewModel_OnQuestionAnswered;
        }

		public override void OnPause()
		{
			base.OnPause();

			_jobsViewModel.PropertyChanged -= JobsViewModelOnPropertyChanged;
		}

		public override void OnDetach()
		{
			base.OnDetach();

			_palletTransferViewModel.OnQuestionAnswered -= _palletTransferViewModel_OnQuestionAnswered;
		}

		#region Button callbacks

		/// <summary>
		/// ValidatePalletTransfer returns null when the transfer is valid; any other value is shown
		/// as a message and nothing is created.
		/// </summary>
		private void CompleteTransfer()
		{
			var message = _palletTransferViewModel.ValidatePalletTransfer();
			if (message != null)
			{
				_activity.Message("", message);
				return;
			}

            _palletTransferViewModel.CreateNewPalletTransfer();
            // The answer to this question arrives in _palletTransferViewModel_OnQuestionAnswered,
            // which decides between redrawing and leaving.
            _palletTransferViewModel.AskSingleQuestion(PalletTransferViewModel.PalletTransferQuestions.CreateAnotherTransfer);
            _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
        }

        #endregion

        #region GUI updates

        /// <summary>
        /// Rebuilds the button bar inside RefreshUI for the current View: Complete and Booking Ref
        /// on the header, Back, Delete and Pallet on a booking ref, Back and Delete on a pallet. A
        /// View value outside these three leaves the bar empty.
        /// </summary>
        public void UpdateButtons()
		{
			_buttonsViewModel.RefreshUI(() =>
				{
					_buttonsViewModel.ClearButtons();

					switch (_palletTransferViewModel.View)
					{
						case PalletTransferViewModel.PalletTransferView.PalletTransfer:

							_buttonsViewModel.AddButton("Complete", Resource.Drawable.ok, (sender, e) => CompleteTransfer());
							_buttonsViewModel.AddButton("Booking Ref", Resource.Drawable.add, (sender, e) => AddBookingRef());
							break;

						case PalletTransferViewModel.PalletTransferView.BookingRef:

							_buttonsViewModel.AddButton("Back", Resource.Drawable.prev, (sender, e) => Back());
							_buttonsViewModel.AddButton("Delete", Resource.Drawable.delete, (sender, e) => DeleteBookingRef());
							_buttonsViewModel.AddButton("Pallet", Resource.Drawable.add, (sender, e) => AddPallet());
							break;

						case PalletTransferViewModel.PalletTransferView.Pallet:

							_buttonsViewModel.AddButton("Back", Resource.Drawable.prev, (sender, e) => Back());
							_buttonsViewModel.AddButton("Delete", Resource.Drawable.delete, (sender, e) => DeletePallet());
							break;
					}
				});
		}

		/// <summary>
		/// Clears and rebuilds every row for the current View. The header fields come first, then
		/// one selectable row per list item.
		/// </summary>
		private void UpdateUI()
		{
            if (_layout == null)
                return;

            _layout.RemoveAllViews();

            // Counts list rows so each row's Holder stores its position in the list. For example,
            // the third booking ref gets index 2, and tapping it selects BookingRefs[2].
            var index = 0;

            switch (_palletTransferViewModel.View)
			{
				case PalletTransferViewModel.PalletTransferView.PalletTransfer:

					AddPTQuestion(PalletTransferViewModel.PalletTransferQuestions.Docket, "Docket Number", true, _palletTransferViewModel.TransferAction.DocketNumber);
					AddPTQuestion(PalletTransferViewModel.PalletTransferQuestions.TransferType, "Transfer Type", true, _palletTransferViewModel.TransferAction.TransferType.ToString());
					AddPTQuestion(PalletTransferViewModel.PalletTransferQuestions.Sender, "Sender", true, _palletTransferViewModel.SenderName);
					AddPTQuestion(PalletTransferViewModel.PalletTransferQuestions.SenderAccount, "Sender's Account", true, _palletTransferViewModel.TransferAction.SenderAccount);
					AddPTQuestion(PalletTransferViewModel.PalletTransferQuestions.Receiver, "Receiver", true, _palletTransferViewModel.ReceiverName);
					AddPTQuestion(PalletTransferViewModel.PalletTransferQuestions.ReceiverAccount, "Receiver's Account", true, _palletTransferViewModel.TransferAction.ReceiverAccount);

					foreach (PalletTransferBookingRef bookingRef in _palletTransferViewModel.TransferAction.BookingRefs)
					{
						AddSelectQuestion(index, "Booking Ref", bookingRef.BookingRef);
						index++;
					}
					break;

				case PalletTransferViewModel.PalletTransferView.BookingRef:

					// Relies on SelectedBookingRef being set whenever View is BookingRef;
					// AddBookingRef and AddSelectQuestion set it before switching.
					AddPTQuestion(PalletTransferViewModel.PalletTransferQuestions.BookingRef, "Booking Ref", true, _palletTransferViewModel.SelectedBookingRef.BookingRef);
					AddPTQuestion(PalletTransferViewModel.PalletTransferQuestions.Vendor, "Vendor", true, _palletTransferViewModel.SelectedBookingVendorName);

					foreach (PalletTransferPallet pallet in _palletTransferViewModel.SelectedBookingRef.Pallets)
					{
						AddSelectQuestion(index, "Pallet", pallet.Pallet);
						index++;
					}
					break;

				case PalletTransferViewModel.PalletTransferView.Pallet:

					// Likewise relies on SelectedPallet being set, which AddPallet and
					// AddSelectQuestion do before switching to the Pallet view.
					AddPTQuestion(PalletTransferViewModel.PalletTransferQuestions.Pallet, "Pallet Ref", true, _palletTransferViewModel.SelectedPallet.Pallet);
					AddPTQuestion(PalletTransferViewModel.PalletTransferQuestions.PalletQuantity, "Quantity", true, _palletTransferViewModel.SelectedPallet.Quantity.ToString());
					break;
			}
		}

		/// <summary>
		/// An editable row carries its question in a Holder; tapping it saves the scroll position
		/// and opens QuestionFragment for that question. A non-editable row gets no tag or handler,
		/// though every call here passes true.
		/// </summary>
		private void AddPTQuestion(PalletTransferViewModel.PalletTransferQuestions question, string questionText, bool editable, string answer)
		{
			if (editable)
			{
				_activity.AddQuestion(_layout, null, questionText, answer, true, 0, new Holder<PalletTransferViewModel.PalletTransferQuestions>(question), (obj, e) =>
					{
						if (_scroller != null)
						{
							_palletTransferViewModel.LastScrollerYPosition = _scroller.ScrollY;
						}

						_palletTransferViewModel.AskSingleQuestion(((Holder<PalletTransferViewModel.PalletTransferQuestions>)obj).Value);
						_activity.ReplaceContentFragment(new QuestionFragment(), "Question");
					}, true);
			}
			else
			{
				_activity.AddQuestion(_layout, null, questionText, answer, true, 0, null, null, true);
			}
		}

		/// <summary>
		/// Tapping drills down one level. On the header the stored index selects from BookingRefs;
		/// on any other view it selects from SelectedBookingRef.Pallets. The index matches because
		/// UpdateUI rebuilds all rows after each add or delete.
		/// </summary>
		private void AddSelectQuestion(int index, string questionText, string answer)
		{
            _activity.AddQuestion(_layout, null, questionText, answer, true, 0, new Holder<int>(index), (obj, e) =>
			{
				if (_scroller != null)
				{
					_palletTransferViewModel.LastScrollerYPosition = _scroller.ScrollY;
				}

				if (_palletTransferViewModel.View == PalletTransferViewModel.PalletTransferView.PalletTransfer)
				{
					_palletTransferViewModel.SelectedBookingRef = _palletTransferViewModel.TransferAction.BookingRefs[((Holder<int>)obj).Value];
					_palletTransferViewModel.View = PalletTransferViewModel.PalletTransferView.BookingRef;
				}
				else
				{
					_palletTransferViewModel.SelectedPallet = _palletTransferViewModel.SelectedBookingRef.Pallets[((Holder<int>)obj).Value];
					_palletTransferViewModel.View = PalletTransferViewModel.PalletTransferView.Pallet;
				}

				UpdateButtons();
				UpdateUI();
			}, true);
		}

		#endregion

		#region Question events

		/// <summary>
		/// Only the CreateAnotherTransfer answer is handled. "Y" redraws the screen for the
		/// transfer created in CompleteTransfer; any other answer pops back to the "Legs" entry.
		/// </summary>
		private void _palletTransferViewModel_OnQuestionAnswered(PalletTransferViewModel.PalletTransferQuestions palletQuestion, string answer)
		{
			if (palletQuestion == PalletTransferViewModel.PalletTransferQuestions.CreateAnotherTransfer)
			{
				if (answer == "Y")
				{
					UpdateUI();
				}
				else
				{
					_activity.PopBackStack("Legs");
				}
			}
		}

		#endregion

		#region Navigation

		/// <summary>
		/// Appends a new empty booking ref, selects it and opens its screen, so it is in the
		/// transfer before any field is filled.
		/// </summary>
		private void AddBookingRef()
		{
			_palletTransferViewModel.SelectedBookingRef = new PalletTransferBookingRef();
			_palletTransferViewModel.TransferAction.BookingRefs.Add(_palletTransferViewModel.SelectedBookingRef);
			_palletTransferViewModel.View = PalletTransferViewModel.PalletTransferView.BookingRef;

			UpdateButtons();
			UpdateUI();
		}

		/// <summary>
		/// Goes up one level: BookingRef returns to the header, and any other view returns to
		/// BookingRef. UpdateButtons offers Back only on the BookingRef and Pallet views.
		/// </summary>
		private void Back()
		{
			if (_palletTransferViewModel.View == PalletTransferViewModel.PalletTransferView.BookingRef)
			{
				_palletTransferViewModel.View = PalletTransferViewModel.PalletTransferView.PalletTransfer;
			}
			else
			{
				_palletTransferViewModel.View = PalletTransferViewModel.PalletTransferView.BookingRef;
			}

			UpdateButtons();
			UpdateUI();
		}

		#endregion

		#region CRUD

		/// <summary>
		/// Removes the selected booking ref, together with its pallets, from the transfer and
		/// returns to the header.
		/// </summary>
		private void DeleteBookingRef()
		{
			_palletTransferViewModel.TransferAction.BookingRefs.Remove(_palletTransferViewModel.SelectedBookingRef);
			_palletTransferViewModel.View = PalletTransferViewModel.PalletTransferView.PalletTransfer;

			UpdateButtons();
			UpdateUI();
		}

		/// <summary>
		/// Appends a new empty pallet to the selected booking ref, selects it and opens its screen.
		/// </summary>
		private void AddPallet()
		{
			_palletTransferViewModel.SelectedPallet = new PalletTransferPallet();
			_palletTransferViewModel.SelectedBookingRef.Pallets.Add(_palletTransferViewModel.SelectedPallet);
			_palletTransferViewModel.View = PalletTransferViewModel.PalletTransferView.Pallet;

			UpdateButtons();
			UpdateUI();
		}

		/// <summary>
		/// Removes the selected pallet from its booking ref and returns to that booking ref's
		/// screen.
		/// </summary>
		private void DeletePallet()
		{
			_palletTransferViewModel.SelectedBookingRef.Pallets.Remove(_palletTransferViewModel.SelectedPallet);
			_palletTransferViewModel.View = PalletTransferViewModel.PalletTransferView.BookingRef;

			UpdateButtons();
			UpdateUI();
		}

		#endregion

		#region Events

		/// <summary>
		/// On JobDeleted or JobReloaded, pops everything above the "Jobs" back-stack entry; flag 0
		/// keeps that entry itself.
		/// </summary>
		protected virtual void JobsViewModelOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
		{
			if (propertyChangedEventArgs.PropertyName == "JobDeleted")
				FragmentManager.PopBackStack("Jobs", 0);
			else if (propertyChangedEventArgs.PropertyName == "JobReloaded")
				FragmentManager.PopBackStack("Jobs", 0);
		}

		#endregion
	}
}
