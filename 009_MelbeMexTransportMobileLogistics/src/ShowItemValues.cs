namespace MelbeMex.Transport.Mobile.Logistics
{
    /// <summary>
    /// Which values a pallet item row shows: those dispatched or those actually delivered.
    /// </summary>
    public enum ShowItemValues
    {
        Dispatched,
        Actuals
    }
}
