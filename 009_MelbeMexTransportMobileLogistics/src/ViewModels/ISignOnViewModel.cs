/*
 * Delegates for question answering and validation, plus enums for showing actual values and asset
 * inspection states.
 */
namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    using GenericProtocol.Logistics.Lists;
    using System.ComponentModel;

    /// <summary>
    /// Takes an answer and returns a string produced by the extra validation.
    /// </summary>
    public delegate string OnAdditionalValidationRequired(Answer answer);

    public delegate void OnSingleQuestionAnswered(Answer answer);

    public delegate void OnSingleQuestionButtonPressed();

    public enum ShowActualsEnum
    {
        No,
        ReadOnly,
        Yes
    }

    public enum AssetInspectionType
    {
        NotRequired,
        Required,
        Started,
        Complete,
    }
}
