/*
 * Extends the protocol's InspectionItem with display text taken from an optional DefectTypeItem,
 * and with checks on the item's result. Validate sets HasError from the result and the defect
 * data. For Pass or NotInspected it also clears that data. DefectDescription then picks the text
 * to show from an existing defect, its note or a new defect.
 */
using MelbeMex.Transport.GenericProtocol.Logistics.DefectReport;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Data.DefectReport;


namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public class InspectionDisplayItem : GenericProtocol.Logistics.DefectReport.InspectionItem
    {
        public DefectTypeItem DefectTypeItem { get; set; }
        /// <summary>
        /// These three getters return an empty string or 0 when no DefectTypeItem is set, so
        /// binding to them never throws.
        /// </summary>
        public string DefectTypeName { get { return DefectTypeItem?.Name ?? string.Empty; } }
        public int DefectTypeUniqueKey { get { return DefectTypeItem?.UniqueKey ?? 0; } }
        public int ParentDefectTypeUniqueKey { get { return DefectTypeItem?.ParentItemUniqueID ?? 0; } }



        public bool Inspectable { get; set; }
        /// <summary>
        /// Only Validate sets this, so it stays false until Validate has run at least once.
        /// </summary>
        public bool HasError { get; private set; }
        public Defect ExistingDefect { get; set; }
        public string ExistingDefectNote { get; set; }


        public bool Validate()
        {
            switch (this.InspectionResults)
            {
                case InspectionResults.Fail:
                    {
                        // A failed item needs either an existing defect id above zero or a new
                        // defect. A Fail with ExistingDefectId 0 and no NewDefect is an error.
                        if(ExistingDefectId > 0 || NewDefect != null)
                        {
                            HasError = false;
                        }
                        else
                        {
                            HasError = true;
                        }
                        break;
                    }
                    
                case InspectionResults.NotInspected:
                case InspectionResults.Pass:
                    {
                        HasError = false;
                        // Passed or N/A items drop any recorded defect, so clearing a failure
                        // also discards its defect data.
                        ExistingDefectId = -1;
                        ExistingDefectNote = string.Empty;
                        NewDefect = null;
                        break;
                    }

                 // Any result other than Fail, Pass or NotInspected counts as an error.
                 default:
                    HasError = true;
                    break;
            }

            return !HasError;
        }
        
        

        public override string ToString()
        {
            return string.Format(
                "{0} - {1}",
                DefectTypeItemId,
                DefectTypeName);
        }


        public string DefectDescription
        {
            get
            {
                string defectDescription = string.Empty;
                // An existing defect takes precedence, even when NewDefect is also set. Its loaded
                // Description wins over the note, and a whitespace-only note gives an empty
                // result. Without an existing id, the new defect's comment is used.
                if (ExistingDefectId > 0)
                {
                    if (ExistingDefect != null)
                    {
                        defectDescription = ExistingDefect.Description;
                    }
                    else if (string.IsNullOrWhiteSpace(ExistingDefectNote) == false)
                    {
                        defectDescription = ExistingDefectNote;
                    }
                }
                else if (NewDefect != null)
                {
                    defectDescription = NewDefect.Comment;
                }
                return defectDescription;
            }
        }
    }
}
