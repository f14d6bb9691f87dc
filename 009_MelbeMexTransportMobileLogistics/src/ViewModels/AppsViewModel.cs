/*
 * Builds Google navigation URIs and asks app-related permission and GPS questions for the
 * logistics app. It follows the LogisticsViewModel's state: on Running it picks up the maps and
 * app-launcher models and rebuilds AllowedPackages, and on Ended it drops them. StartNavigation
 * hands the URI to OnStartNavigation subscribers. AskSingleQuestion passes a question to
 * QuestionsViewModel, whose answer comes back through SingleQuestionAnswered and is forwarded to
 * OnQuestionAnswered.
 */
using System;
using System.Collections.Generic;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
	public class AppsViewModel : ViewModelBase
	{
		#region Questions

		public enum AppsQuestions
		{
			/// <summary>
			/// The numeric values travel as the QuestionItem id and are cast back when the answer
			/// arrives, so they must stay distinct.
			/// </summary>
			ConfirmInstallUnknownSources = 0,
			ConfirmAccessUsageData = 1,
			ConfirmEnableGps = 2
		};

		public delegate void OnQuestionAnswer(AppsQuestions appsQuestion, string answer);

		#endregion --- Questions

		private readonly LogisticsViewModel _logisticsViewModel;

		/// <summary>
		/// Reading NavigationMapPackage while _mapsModel is null, before Running or after Ended,
		/// throws NullReferenceException.
		/// </summary>
		private IMapsModel _mapsModel; public string NavigationMapPackage => _mapsModel.NavigationMapPackage;
		private IAppLauncherModel _appLauncherModel;

		/// <summary>
		/// This class only ever sets this true, when the unknown-sources question is answered "Y".
		/// </summary>
		public bool NonPlayAppAllowedOpened { get; set; } = false;

		public AppsViewModel()
		{
			AllowedPackages = new List<string>();

			_logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
			_logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;

			// Constructed mid-run, this picks up the models and subscribes to
			// AllowedPackagesUpdated straight away.
			if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
			{
				// The "as" casts leave the fields null if the logistics object holds a different
				// implementation, and the null checks below then skip the launcher subscription.
				_mapsModel = _logisticsViewModel.Logistics.MapsModel as MapsModel;
				_appLauncherModel = _logisticsViewModel.Logistics.AppLauncherModel as AppLauncherModel;

				if (null != _appLauncherModel)
				{
					_appLauncherModel.AllowedPackagesUpdated += OnAllowedPackagesUpdated;
					OnAllowedPackagesUpdated(_appLauncherModel.AllowedPackages);
				}
			}
		}

		/// <summary>
		/// A zero in either coordinate counts as missing, so latitude 0 with longitude 2.25 falls
		/// back to the address.
		/// </summary>
		private bool HasLatitudeLongitude(double latitude, double longitude)
		{
			return latitude != 0 && longitude != 0;
		}

		public string GetMapUri(double latitude, double longitude)
		{
			// The invariant culture keeps '.' as the decimal point whatever the device locale, so
			// 1.5 and 2.25 give "google.navigation:q=1.5,2.25".
			return FormattableString.Invariant($"google.navigation:q={latitude},{longitude}");
		}

		/// <summary>
		/// The address must not be null; newlines become spaces so a multi-line address is sent as
		/// one query.
		/// </summary>
		public string GetMapUri(string address)
		{
			return $"google.navigation:q={address.Replace("\n", " ")}";
		}

		public string GetMapUri(double latitude, double longitude, string address)
		{
			if (HasLatitudeLongitude(latitude, longitude))
			{
				return GetMapUri(latitude, longitude);
			}
			return GetMapUri(address);
		}

		#region Events

		public delegate void StartNavigationDelegate(string mapUriString);

		public event StartNavigationDelegate OnStartNavigation;

		public event OnQuestionAnswer OnQuestionAnswered;

		#endregion --- Events

		public void StartNavigation(double latitude, double longitude, string address)
		{
			var mapUri = GetMapUri(latitude, longitude, address);
			OnStartNavigation?.Invoke(mapUri);
		}

		#region Questions

		/// <summary>
		/// Question kinds without a case here produce no question, and nothing is asked.
		/// </summary>
		public void AskSingleQuestion(AppsQuestions appsQuestionType)
		{
			QuestionItem questionToAsk = null;
			string questionTitle = null;

			switch (appsQuestionType)
			{
				case AppsQuestions.ConfirmInstallUnknownSources:
					questionToAsk = new QuestionItem((int)appsQuestionType,
						$"Permission to install non-play store apps is not enabled. {ServiceContainer.Hardware} requires it to be enabled. Please enable 'Unknown Sources'", QuestionTypes.YesNo);
					questionTitle = $"{ServiceContainer.Hardware} Permission";
					break;

				case AppsQuestions.ConfirmAccessUsageData:
					questionToAsk = new QuestionItem((int)appsQuestionType,
						$"Permission to access usage data is not enabled.  Please go to setting menu and enable the permission for {ServiceContainer.Hardware}", QuestionTypes.YesNo);
					questionTitle = $"{ServiceContainer.Hardware} Permission";
					break;

				case AppsQuestions.ConfirmEnableGps:
					questionToAsk = new QuestionItem((int)appsQuestionType,
						"GPS is not enabled. Do you want to go to settings menu?", QuestionTypes.YesNo);
					questionTitle = "Enable GPS";
					break;
			}

			if (questionToAsk != null)
			{
				var questionTag = new QuestionTag(questionToAsk) { QuestionTitle = questionTitle };
				var qvm = ServiceContainer.Resolve<QuestionsViewModel>();
				qvm.AnswerSingleQuestion(questionTag, SingleQuestionAnswered);
			}
		}

		#endregion --- Questions

		private void LogisticsViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
		{
			if (args.PropertyName.Equals("CurrentLogisticsState"))
			{
				if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
				{
					_mapsModel = _logisticsViewModel.Logistics.MapsModel as MapsModel;
					_appLauncherModel = _logisticsViewModel.Logistics.AppLauncherModel as AppLauncherModel;

					if (null != _appLauncherModel)
					{
						_appLauncherModel.AllowedPackagesUpdated += OnAllowedPackagesUpdated;
						OnAllowedPackagesUpdated(_appLauncherModel.AllowedPackages);
					}
				}
				else if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Ended)
				{
					if (null != _appLauncherModel)
					{
						_appLauncherModel.AllowedPackagesUpdated -= OnAllowedPackagesUpdated;
					}

					_mapsModel = null;
					_appLauncherModel = null;
				}
			}
		}

		public List<string> AllowedPackages { get; set; }

		/// <summary>
		/// Rebuilds the list from the models' current state: the navigation map package first, then
		/// every package the app launcher allows. With both models null it is left empty.
		/// </summary>
		private void OnAllowedPackagesUpdated(List<string> allowedApps)
		{
			AllowedPackages.Clear();

			if (_mapsModel != null)
			{
				AllowedPackages.Add(_mapsModel.NavigationMapPackage);
			}

			if (_appLauncherModel != null)
			{
				AllowedPackages.AddRange(_appLauncherModel.AllowedPackages);
			}
		}

		/// <summary>
		/// Every answer is forwarded to OnQuestionAnswered, whatever the question. Only the
		/// unknown-sources "Y" answer changes state here.
		/// </summary>
		private void SingleQuestionAnswered(Answer a)
		{
			switch ((AppsQuestions)a.QuestionId)
			{
				case AppsQuestions.ConfirmInstallUnknownSources:
					if (a.QuestionAnswer == "Y")
					{
						NonPlayAppAllowedOpened = true;
					}
					break;

				case AppsQuestions.ConfirmAccessUsageData:
					break;

				case AppsQuestions.ConfirmEnableGps:
					break;
			}

			OnQuestionAnswered?.Invoke((AppsQuestions)a.QuestionId, a.QuestionAnswer);
		}
	}
}
