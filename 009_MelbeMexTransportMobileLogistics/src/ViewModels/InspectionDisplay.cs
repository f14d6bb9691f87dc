/*
 * Extends the protocol's Inspection with what an inspection screen needs: the chosen defect type
 * list, the severity and question lists, the template item, the selected asset and a summary text.
 * Assigning DefectTypeList also stamps its id and version onto the inspection, so the two stay in
 * step.
 */
using System.Linq;
using MelbeMex.Transport.GenericProtocol.Logistics.DefectReport;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Data.DefectReport;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public class InspectionDisplay : GenericProtocol.Logistics.DefectReport.Inspection
    {
        DefectTypeList _defectTypeList;

        public DefectTypeList DefectTypeList
        {
            get { return _defectTypeList; }
            // A null value clears the stored list but leaves the earlier DefectListId and
            // DefectListVersion as they were.
            set
            {
                _defectTypeList = value;
                if (_defectTypeList != null)
                {
                    this.DefectListId = _defectTypeList.Id.Id;
                    this.DefectListVersion = _defectTypeList.Id.Version;

                }
            }
        }
        public List SeverityList { get; set; }
        public QuestionList DefectQuestionList { get; set; }
        public DefectTemplateItem DefectTemplateItem { get; set; }
        public AssetOnBoard SelectedAsset { get; set; }
        public int DefectTemplateUniqueKey { get; set; }

        public string InspectionSummary
        {
            get
            {
                // Only items marked Fail count. With three failing items the text is "3 Defects",
                // and with none it is "No Defects".
                var defectCount = InspectedItems.Count(i => i.InspectionResults == InspectionResults.Fail);

	            if (defectCount > 0)
	            {
	                return string.Format("{0} Defects", defectCount);
	            }
	            else
	            {
	                return "No Defects";
	            }
            }
        }
    }
}
