namespace MelbeMex.Transport.Mobile.Logistics.Enums
{
    /// <summary>
    /// How a list dialog lets the driver answer: one radio choice or several check boxes.
    /// </summary>
    public enum QuestionsType
    {
        SingleSelect,
        MultipleSelect
    }
}
