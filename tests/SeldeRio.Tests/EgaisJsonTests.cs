using System;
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
            EgaisRequest req = new EgaisRequest("{\"rvc\":\"7\",\"color\":\"red\",\"" + name + "\":\"42\",\"excisecode\":\"22N\"}");
            Assert.Equal("7", req.Rvc);
            Assert.Equal("42", req.Employee);
            Assert.Equal("22N", req.ExiseCode);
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
            Assert.Equal("{\"errorCode\":2,\"errorText\":\"No table t\"}", new EgaisResponse().Error(2, "No table {0}", "t").ToString());
            Assert.Equal("{\"errorCode\":-1,\"errorText\":\"Failed!\"}", EgaisResponse.Err(-1, "{0}!", "Failed"));
        }
    }
}
