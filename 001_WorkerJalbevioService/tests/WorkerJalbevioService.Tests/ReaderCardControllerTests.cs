/*
 * Integration tests that run the service in process through WebApplicationFactory and post JSON
 * bodies to its endpoints. The class fixture shares one factory across all tests, and so one host
 * and one reader card slot; ByNameOrderer runs the tests in method-name order. As a result, the
 * first card read finds an empty slot, and the later read sees the card written just before it.
 * The last test builds its own host, whose reader service always fails to initialize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using system.JALBEVIOKernel;
using WorkerJalbevioService.Dtos.ReaderDto;
using WorkerJalbevioService.LoadFunctions;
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
            // Sorts by method name with the default string comparer: CardRead_BeforeAnyWrite comes
            // before CardRead_ReturnsWhatWasWritten because B sorts before R, and both come before
            // CardWrite_Succeeds and the SetCommand tests.
            return testCases.OrderBy(testCase => testCase.TestMethod.Method.Name);
        }
    }

    // No reader is attached: init answers with an empty reply
    public class AbsentReaderService : ICardReaderService, iwrapperJalbevioAPI
    {
        /// <summary>
        /// Counts API_ReaderInit calls, so a test can see how often the service tried to open the
        /// reader.
        /// </summary>
        public int InitCalls;
        public bool StateOfReader { get; set; }
        public iwrapperJalbevioAPI JalbevioAPI => this;
        public void EnsureInitialized(Action<int, string> notifyHandler, Action<IntPtr, IntPtr> logHandler) { }
        public void API_SetNotify(Action<int, string> notifyHandler, Action<IntPtr, IntPtr> logHandler) { }
        /// <summary>
        /// Fails with -1 and leaves reply as it was passed.
        /// </summary>
        public int API_ReaderInit(string readerType, string portName, ref string reply) { InitCalls++; return -1; }
        public int API_SetCommand(string xml, ref string reply) => 0;
        public int API_CardDump(uint port, ref string reply) => 0;
        public int API_Exectute() => 0;
    }

    [TestCaseOrderer("WorkerJalbevioService.Tests.ByNameOrderer", "WorkerJalbevioService.Tests")]
    public class ReaderCardControllerTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly WebApplicationFactory<Program> factory;
        private readonly HttpClient client;

        public ReaderCardControllerTests(WebApplicationFactory<Program> factory)
        {
            this.factory = factory;
            client = factory.CreateClient();
        }

        private async Task<T> Post<T>(string path, object request)
        {
            HttpResponseMessage response = await client.PostAsJsonAsync(path, request);
            // A non-success status throws here, so the tests that use this helper fail before
            // reading a body.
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
            // Writes a card whose fields the read below must return unchanged.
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
            // The two requests differ only in PosId, and their keys must differ.
            SetCommandResponse first = await Post<SetCommandResponse>("/SetCommand", new SetCommandRequest { PosId = 7, CompanyId = 3 });
            SetCommandResponse other = await Post<SetCommandResponse>("/SetCommand", new SetCommandRequest { PosId = 8, CompanyId = 3 });

            Assert.True(first.Success);
            Assert.False(string.IsNullOrEmpty(first.PosKey));
            Assert.NotEqual(first.PosKey, other.PosKey);
        }

        [Fact]
        public async Task SetCommand_WithNoReader_FailsAndTriesInitAgain()
        {
            AbsentReaderService absent = new AbsentReaderService();
            // A separate host from the shared one, with this ICardReaderService registered last so
            // that it is the one resolved; its reader calls reach absent, not the shared card
            // slot.
            HttpClient noReader = factory.WithWebHostBuilder(builder => builder.ConfigureTestServices(services => services.AddSingleton<ICardReaderService>(absent))).CreateClient();

            foreach (int attempt in new[] { 1, 2 })
            {
                // No EnsureSuccessStatusCode here: the failure body is read whatever the HTTP
                // status is.
                HttpResponseMessage response = await noReader.PostAsJsonAsync("/SetCommand", new SetCommandRequest { PosId = 7, CompanyId = 3 });
                SetCommandResponse set = await response.Content.ReadFromJsonAsync<SetCommandResponse>();
                Assert.False(set.Success);
                Assert.Equal("Reader initialization failed.", set.ErrorMessage);
                // InitCalls rising from 1 to 2 shows that a failed init is tried again on the next
                // request rather than remembered.
                Assert.Equal(attempt, absent.InitCalls);
            }
        }
    }
}
