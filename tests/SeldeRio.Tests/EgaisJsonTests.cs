/*
 * Checks the JSON reading behind EgaisRequest and JsonHelper, and the JSON that EgaisResponse
 * writes. A request takes string fields by name, skips names it does not know, and throws
 * FormatException on unbalanced brackets or an unclosed quote. Numbers are read with a dot as the
 * decimal point whatever the thread's culture. Responses escape quotes and backslashes in their
 * text.
 */
using System;
using System.Globalization;
using System.Threading;
using GALVOTO.WELVAVIO.Utilities;
using Xunit;

namespace SeldeRio.Tests
{
    public class EgaisJsonTests
    {
        [Theory]
        [InlineData("employee")]
        [InlineData("transempl")]
        public void EmployeeComesFromEitherNameAndUnknownIsSkipped(string name)
        {
            // color is not a request field; it must be skipped without disturbing the fields after
            // it.
            EgaisRequest req = new EgaisRequest("{\"rvc\":\"7\",\"color\":\"red\",\"" + name + "\":\"42\",\"excisecode\":\"22N\"}");
            Assert.Equal("7", req.Rvc);
            Assert.Equal("42", req.Employee);
            Assert.Equal("22N", req.ExiseCode);
        }

        [Fact]
        public void EscapedQuoteStaysInsideItsValue()
        {
            EgaisRequest req = new EgaisRequest("{\"rvc\":\"7\\\",8\",\"excisecode\":\"22N\"}");
            // The backslash stays in the value: the escape ends no string, but it is kept, not
            // decoded.
            Assert.Equal("7\\\",8", req.Rvc);
            Assert.Equal("22N", req.ExiseCode);
        }

        /// <summary>
        /// Gives the test JsonHelper's GetElements, GetDouble and GetDecimal; each reads the first
        /// element of the object.
        /// </summary>
        class Amounts : JsonHelper
        {
            public double Double(string json) { return GetDouble(GetElements(json)[0]); }
            public decimal Decimal(string json) { return GetDecimal(GetElements(json)[0]); }
        }

        [Fact]
        public void FractionsAreReadWithTheWritersDotUnderACommaCulture()
        {
            CultureInfo was = Thread.CurrentThread.CurrentCulture;
            // ru-RU uses a comma as its decimal separator, so a parse bound to this culture would
            // misread 1.5.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU");
            try
            {
                Assert.Equal(1.5, new Amounts().Double("{\"rate\":1.5}"));
                Assert.Equal(2.25m, new Amounts().Decimal("{\"sum\":2.25}"));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = was;
            }
        }

        [Theory]
        [InlineData("{\"rvc\":[1}")]
        [InlineData("{\"rvc\":]1[}")]
        [InlineData("{\"rvc\":\"1}")]
        public void BrokenNestingOrQuotesThrow(string json)
        {
            Assert.Throws<FormatException>(() => new EgaisRequest(json));
        }

        [Fact]
        public void ResponsesGiveTheJsonTheTerminalReads()
        {
            Assert.Equal("{\"errorCode\":0,\"errorText\":\"OK\"}", new EgaisResponse().Success().ToString());
            Assert.False(new EgaisResponse().Success().IsWarning);
            Assert.True(new EgaisResponse().Warning("Low stock").IsWarning);
            // Error fills its message with the arguments as string.Format does; Err is static and
            // gives the JSON text directly.
            Assert.Equal("{\"errorCode\":2,\"errorText\":\"No table t\"}", new EgaisResponse().Error(2, "No table {0}", "t").ToString());
            Assert.Equal("{\"errorCode\":-1,\"errorText\":\"Failed!\"}", EgaisResponse.Err(-1, "{0}!", "Failed"));
            // Quotes and backslashes in a text, as in a command's name, are escaped.
            Assert.Equal("{\"errorCode\":1,\"errorText\":\"Unknown command: F\\\"i\\\\nd\"}", EgaisResponse.Err(1, "Unknown command: {0}", "F\"i\\nd"));
        }
    }
}
