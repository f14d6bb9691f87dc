/*
 * Maps each Currency value to the display symbol shown next to amounts.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    public class CurrencyLabel
    {
        public static readonly string DOLLAR_LABEL = "$";
        public static readonly string POUND_LABEL = "£";
        public static readonly string EURO_LABEL = "€";

        public static string GetCurrencyLabel(Currency setting)
        {
            switch (setting)
            {
                case Currency.Dollar:
                    return DOLLAR_LABEL;
                case Currency.Pound:
                    return POUND_LABEL;
                case Currency.Euro:
                    return EURO_LABEL;
                // Any other value, such as an undefined number cast to Currency, yields "?"
                // instead of throwing.
                default:
                    return "?";
            }
        }
    }
}
