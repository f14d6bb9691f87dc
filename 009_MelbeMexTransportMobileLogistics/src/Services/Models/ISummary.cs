namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    /// <summary>
    /// Raised with the model whose Summary text changed.
    /// </summary>
    public delegate void SummaryEvent(ISummary summary);

    /// <summary>
    /// A model that can provide a short summary text
    /// </summary>
    public interface ISummary
    {
        string Summary { get; }

        event SummaryEvent OnSummaryChanged;
    }
}
