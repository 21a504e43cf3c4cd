using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using WorkerJalbevioService.Dtos.ReaderDto;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace WorkerJalbevioService.Tests
{
    // The reader keeps one card slot for the whole process, so the read before any write runs first
    public class ByNameOrderer : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            return testCases.OrderBy(testCase => testCase.TestMethod.Method.Name);
        }
    }

    [TestCaseOrderer("WorkerJalbevioService.Tests.ByNameOrderer", "WorkerJalbevioService.Tests")]
    public class ReaderCardControllerTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly HttpClient client;

        public ReaderCardControllerTests(WebApplicationFactory<Program> factory)
        {
            client = factory.CreateClient();
        }

        private async Task<T> Post<T>(string path, object request)
        {
            HttpResponseMessage response = await client.PostAsJsonAsync(path, request);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<T>();
        }

        [Fact]
        public async Task CardRead_BeforeAnyWrite_SaysCardNotDetected()
        {
            CardReadResponse read = await Post<CardReadResponse>("/CardRead", new BaseRequest { PosId = 7, CompanyId = 3 });

            Assert.False(read.Success);
            Assert.Equal("Card not detected!", read.ErrorMessage);
        }

        [Fact]
        public async Task CardRead_ReturnsWhatWasWritten()
        {
            await Post<CardWriteResponse>("/CardWrite", new CardWriteRequest { PosId = 7, CompanyId = 3, Chip = 654321, Network = 9, Provider = 4, Dump = "D4E5" });

            CardReadResponse read = await Post<CardReadResponse>("/CardRead", new BaseRequest { PosId = 7, CompanyId = 3 });

            Assert.True(read.Success);
            Assert.Equal(654321, read.Chip);
            Assert.Equal(9, read.Network);
            Assert.Equal(4, read.Provider);
            Assert.Equal("D4E5", read.Dump);
        }

        [Fact]
        public async Task CardWrite_Succeeds()
        {
            CardWriteResponse write = await Post<CardWriteResponse>("/CardWrite", new CardWriteRequest { PosId = 7, CompanyId = 3, Chip = 123456, Network = 5, Provider = 2, Dump = "A1B2C3" });

            Assert.True(write.Success);
            Assert.Equal("0", write.ResultId);
        }

        [Fact]
        public async Task SetCommand_ReturnsPosKeyComputedFromPosAndCompany()
        {
            SetCommandResponse first = await Post<SetCommandResponse>("/SetCommand", new SetCommandRequest { PosId = 7, CompanyId = 3 });
            SetCommandResponse other = await Post<SetCommandResponse>("/SetCommand", new SetCommandRequest { PosId = 8, CompanyId = 3 });

            Assert.True(first.Success);
            Assert.False(string.IsNullOrEmpty(first.PosKey));
            Assert.NotEqual(first.PosKey, other.PosKey);
        }
    }
}
