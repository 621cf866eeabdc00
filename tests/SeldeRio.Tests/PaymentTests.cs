/*
 * Checks PmsPaymentMessage, which reads a payment posting's fields by position, and its two
 * changes made in place: currency conversion and reversal. Posting builds a room charge with three
 * room fields, or a posting with two empty ones, so every later index differs by one. The
 * conversion and reversal tests use the room version.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GALVOTO.WELVAVIO.PMS;
using Xunit;

namespace SeldeRio.Tests
{
    public class PaymentTests
    {
        // Tender 5 pays 100.00 for three items, no discount or service charge, 10.00 tax; check 1234
        // of revenue centre 2, guest 3, opened 13.12.2026 12:34:56, 15.00 paid before.
        static PmsPaymentMessage Posting(bool room, string amount = "100.00")
        {
            // With room, the list has 22 fields: 5 is the amount, 13 the tax, 18 the guest count
            // and 21 the previous payment, the indexes the tests read.
            List<string> fld = new List<string> { "IFC_CHG_PST" };
            fld.AddRange(room ? new string[] { "1201", "IVANOV", "S" } : new string[] { "", "" });
            fld.AddRange(new string[] { "5", amount, "3", "33.33", "33.33", "33.34", "0", "0", "1", "10.00",
                "1234", "", "", "2", "3", "20261213", "12:34:56", "15.00" });
            EnhancedPmsMessage msg = new EnhancedPmsMessage(1, "", 1, fld.ToArray());
            return new PmsPaymentMessage(new CultureInfo("en-US"), new CultureInfo("en-US"), msg, false);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void PostingFieldsAreRead(bool room)
        {
            PmsPaymentMessage pay = Posting(room);
            Assert.True(pay.IsPayment);
            Assert.Equal(room, pay.IsRoomCharge);
            Assert.Equal(5, pay.Tmed);
            Assert.Equal(100.00m, pay.PayTtl);
            Assert.Equal(1234, pay.CkNum);
            Assert.Equal(2, pay.Rvc);
            Assert.Equal(new DateTime(2026, 12, 13, 12, 34, 56), pay.ChkOpen);
            Assert.Equal(15.00m, pay.PrevPay);
            // 22 fields less 8 makes Tail 14 for a room charge.
            Assert.Equal(pay.Fields.Length - 8, pay.Tail);
        }

        [Fact]
        public void MalformedAmountIsRefused()
        {
            // The letter O in place of a zero makes the amount unreadable, and the constructor
            // throws.
            Assert.Throws<FormatException>(() => Posting(true, "1O0.00"));
        }

        [Fact]
        public void ConversionKeepsTheItemsSummingToTheTotals()
        {
            PmsPaymentMessage pay = Posting(true);
            // Each 33.33 times 1.5 is 49.995, which rounds to 50.00. The tax of 10.00 becomes
            // 15.00, and the previous 15.00 becomes 22.50.
            pay.CurrencyConversion(1.5m);
            Assert.Equal(150.00m, pay.PayTtl);
            Assert.Equal(22.50m, pay.PrevPay);
            // 33.34 * 1.5 rounds to 50.01; the correction takes the cent back from the largest item.
            Assert.Equal(new string[] { "150.00", "3", "50.00", "50.00", "50.00" }, pay.Fields.Skip(5).Take(5));
            Assert.Equal("15.00", pay.Fields[13]);
        }

        [Fact]
        public void ReversalNegatesAmountsAndMovesThePaymentToPrevious()
        {
            PmsPaymentMessage pay = Posting(true);
            pay.MakeReversal();
            Assert.Equal(-100.00m, pay.PayTtl);
            // 115.00 is the earlier 15.00 plus the 100.00 being reversed; the guest count in field
            // 18 is negated too.
            Assert.Equal(115.00m, pay.PrevPay);
            Assert.Equal(new string[] { "-100.00", "3", "-33.33", "-33.33", "-33.34" }, pay.Fields.Skip(5).Take(5));
            Assert.Equal("-10.00", pay.Fields[13]);
            Assert.Equal("-3", pay.Fields[18]);
            Assert.Equal("115.00", pay.Fields[21]);
        }
    }
}
