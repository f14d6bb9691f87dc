namespace MelbeMex.Transport.Mobile.Logistics.Data.TripAnswers
{
    /// <summary>
    /// Which kind of row a CachedTripAnswerDisplayItem is shown as.
    /// </summary>
    public enum DisplayType
    {
        Title,
        Question,
        Incident,
        Inspection,
        Asset,
        Signature
    }
}
