/*
 * Couples a trip template item with the answers collected for it and the trip stage it belongs to.
 * The item constructor maps the template type to a stage and seeds the answer list to suit. A
 * Question item gets one answer tied to its question list, which is taken from the local lists
 * without downloading. Signature and Incident items get one empty answer. Inspection and AssetDec
 * items start with no answers. The stage-only constructor is for stages with no template item, so
 * Item and Questions stay null.
 */
using System.Collections.Generic;
using Android.Locations;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using Android.Content;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Fragments;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using Java.IO;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels {
    public class TripTemplateItemAnswerPair
    {
        public TripTemplateItem Item { get; private set; }
        public List<TripTemplateItemAnswer> Answers { get; private set; }
        public TripViewModel.TripStage Stage { get; private set; }
        public QuestionList Questions { get; private set; }

        public TripTemplateItemAnswerPair(TripTemplateItem item)
        {
            Answers = new List<TripTemplateItemAnswer>();
            Item = item;
            // A template type not listed here leaves Stage at its default and Answers empty.
            switch (item.TripTemplateType)
            {
                case TripTemplateTypes.Question:
                    Stage = TripViewModel.TripStage.Question;
                    var newAnswer = new TripTemplateItemAnswer(Item);

                    // GetListNoDownload reads only what is already held locally, keyed by the
                    // item's list id.
                    Questions = ServiceContainer.Resolve<QuestionsViewModel>().ListModel.GetListNoDownload(item.ItemListId) as QuestionList;
                    // The answer records which question list it answers.
                    newAnswer.QuestionAnswers.QuestionListId = Questions.Id;
                    Answers.Add(newAnswer);
                    break;
                case TripTemplateTypes.Inspection:
                    Stage = TripViewModel.TripStage.Inspection;
                    break;
                case TripTemplateTypes.AssetDec:
                    Stage = TripViewModel.TripStage.AssetDec;
                    break;
                case TripTemplateTypes.Signature:
                    Stage = TripViewModel.TripStage.Signature;
                    Answers.Add(new TripTemplateItemAnswer(Item));
                    break;
                case TripTemplateTypes.Incident:
                    Stage = TripViewModel.TripStage.Incident;
                    Answers.Add(new TripTemplateItemAnswer(Item));
                    break;
            }
        }

        /// <summary>
        /// Only the stage is set; callers must not rely on Item or Questions here.
        /// </summary>
        public TripTemplateItemAnswerPair(TripViewModel.TripStage stage)
        {
            Answers = new List<TripTemplateItemAnswer>();
            Stage = stage;
        }
    }
}
