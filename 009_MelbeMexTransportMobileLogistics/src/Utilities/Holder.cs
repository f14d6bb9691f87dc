namespace MelbeMex.Transport.Mobile.Logistics.Utilities
{
    /// <summary>
    /// Carries a project object in View.Tag, which takes only Java objects.
    /// </summary>
    public class Holder<T> : Java.Lang.Object
    {
        public T Value { get; }

        public Holder(T value)
        {
            Value = value;
        }
    }
}
