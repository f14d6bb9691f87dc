using System.Reflection;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.Logistics.IncidentReport;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Xunit;

namespace MelbeMex.Tests.App
{
	/// <summary>New incidents as the incident screen reports them: type, description and time, then the type's questions.</summary>
	[Collection("ServicesList")]
	public class IncidentReportViewModelTests
	{
		readonly AppSession _app = AppSession.Get();
		readonly MccPeer _peer;
		readonly IncidentReportViewModel _vm = ServiceContainer.Resolve<IncidentReportViewModel>();
		readonly QuestionsViewModel _questions = ServiceContainer.Resolve<QuestionsViewModel>();

		public IncidentReportViewModelTests()
		{
			MccPeer.LoggedIn(_app);
			_peer = MccPeer.Get(_app);
		}

		[Theory]
		[InlineData("99")] // a type the list lacks: no template
		[InlineData("1")] // its question list has no questions
		public void AnIncidentWithNoQuestionsToAskIsSent(string type)
		{
			var templates = new List(ListTypes.IncidentTemplate) { Id = new ListId(9661, 1) };
			templates.ListItems.Add(new IncidentTemplateItem { ItemId = 1, UniqueKey = 9661, Name = "Collision", QuestionListId = 9663 });
			_peer.SendHandled(_app, new SendListSegment { List = new QuestionList { Id = new ListId(9663, 1) } }, MCCPacketType.List_Generic);
			_peer.SendHandled(_app, new SendListSegment { List = templates }, MCCPacketType.List_Generic);
			string description = "Scraped a post " + type;
			var sent = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.UnitCreatedIncident, s => new UnitCreatedIncidentSegment(s).Incident.Description == description, 5000);
			Report(templates.Id, type, description);
			Assert.Equal(IncidentReportViewModel.IncidentQuestions.None, _vm.QuestionType);
			Assert.NotNull(sent());
		}

		/// <summary>Answers the incident screen's type, description and time questions, as the driver does.</summary>
		void Report(ListId templateListId, string type, string description)
		{
			_vm.IncidentTemplateListId = templateListId;
			_vm.QuestionType = IncidentReportViewModel.IncidentQuestions.IncidentTemplate;
			foreach (string answer in new[] { type, description, "" })
			{
				typeof(IncidentReportViewModel).GetMethod("AskQuestion", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_vm, null);
				_questions.CurrentQuestionAnswered.Answer = new Answer(_questions.CurrentQuestionAnswered.Question.ItemId, answer);
				_questions.NextButtonPressed();
			}
			_vm.IncidentTemplateListId = null;
		}

		[Fact]
		public void ASelectedIncidentAwaitingItsAckStaysSelectedWhenAnotherIsReported()
		{
			var templates = new List(ListTypes.IncidentTemplate) { Id = new ListId(9671, 1) };
			_peer.SendHandled(_app, new SendListSegment { List = templates }, MCCPacketType.List_Generic);
			Report(templates.Id, "99", "Dented door 9671");
			_vm.SelectedIncident = _vm.Incidents.Find(i => i.Description == "Dented door 9671");
			Report(templates.Id, "99", "Broken lamp 9671");
			Assert.Equal("Dented door 9671", _vm.SelectedIncident.Description);
		}
	}
}
