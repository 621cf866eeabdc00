/*
 * Checks Currency.ToDecimal, which accepts amounts grouped with either a dot or a comma and gives
 * 0 for text it cannot read, and Currency.Round.
 */
using System.Globalization;
using GALVOTO.WELVAVIO.Utilities;
using Xunit;

namespace SeldeRio.Tests
{
    public class CurrencyTests
    {
        [Theory]
        [InlineData("1.234,5", "1234.5")]
        [InlineData("1,234.5", "1234.5")]
        [InlineData("12 345", "12345")]
        [InlineData("abc", "0")]
        public void ToDecimalTakesEitherSeparator(string text, string value)
        {
            Assert.Equal(decimal.Parse(value, CultureInfo.InvariantCulture), Currency.ToDecimal(text));
        }

        [Theory]
        [InlineData("1.005", "1.01")]
        [InlineData("-1.005", "-1.01")]
        public void RoundGoesHalfAwayFromZero(string value, string rounded)
        {
            // DecimalPlaces is static, so it is set before each rounding; 1.005 goes to 1.01, not
            // to the even 1.00.
            Currency.DecimalPlaces = 2;
            Assert.Equal(decimal.Parse(rounded, CultureInfo.InvariantCulture),
                Currency.Round(decimal.Parse(value, CultureInfo.InvariantCulture)));
        }
    }
}
