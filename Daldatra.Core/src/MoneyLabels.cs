/*
 * Turns optional amounts into display labels: a present value goes to Rupiah.Format, and a null
 * gets fixed placeholder text.
 */
namespace Daldatra.Core
{
    public static class MoneyLabels
    {
        public static string Amount(decimal? amount)
        {
            if (amount is not null)
            {
                return Rupiah.Format(amount.Value);
            }
            else
            {
                return "-";
            }
        }

        /// <summary>
        /// A present value is routed through Amount, so both labels format it identically and only
        /// the null text differs.
        /// </summary>
        public static string ExpectedCash(decimal? amount)
        {
            if (amount is not null)
            {
                return Amount(amount);
            }
            else
            {
                return "Belum tersedia dari server";
            }
        }
    }
}
