/*
 * Drives the extension through its request listener as the host would and checks the JSON it reads
 * back. The fixture is built once for the test class: it configures logging, calls Init, sends
 * WriteValueInit with an add in the same request, and polls GetDataValue until data appears. Each
 * test sends command groups through Send, which insists the request as a whole succeeds while
 * single commands may fail. All tests share one database, so most compare counts before and after
 * instead of absolute contents.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using TcHmiSrv.Core;
using TcHmiSrv.Core.Listeners;
using Xunit;

namespace ServerExtensionCSharpEmpty1.Tests
{
    /// <summary>
    /// One extension as the host joins it: log4net configured, Init(), then WriteValueInit with a
    /// WriteValueAdd in the same request and a bounded wait for the seeding thread. The database
    /// file and the snapshot are static, so the tests share it.
    /// </summary>
    public class ExtensionFixture
    {
        public ExtensionFixture()
        {
            var repository = log4net.LogManager.GetRepository(typeof(ExtensionFixture).Assembly);
            // The repository threshold drops messages below Warn from every logger, not just one.
            repository.Threshold = log4net.Core.Level.Warn;
            log4net.Config.BasicConfigurator.Configure(repository, new log4net.Appender.ConsoleAppender { Layout = new log4net.Layout.SimpleLayout() });

            var extension = new ServerExtensionCSharpEmpty1();
            InitResult = extension.Init();
            // Created is static and holds every listener made in the process, oldest first, so
            // Last takes the one registered most recently.
            Listener = RequestListener.Created.Last();

            EarlyAdd = new Command("WriteValueAdd") { WriteValue = "{\"Test1\":\"Early\",\"Test2\":5}" };
            // Both commands go in one request, so the add is handled right after WriteValueInit;
            // the seeding test relies on this order.
            Send(new Command("WriteValueInit"), EarlyAdd);
            var clock = Stopwatch.StartNew();
            // The cast turns a null ReadValue into null, which is not equal to "", so the loop
            // also ends then; otherwise it polls every 100 ms for at most 60 seconds, about 600
            // tries.
            while ((string)Send(new Command("GetDataValue")).ReadValue == "" && clock.Elapsed < TimeSpan.FromSeconds(60))
            {
                Thread.Sleep(100);
            }
            Seeded = Records();
        }

        public ErrorValue InitResult { get; }

        public RequestListener Listener { get; }

        public JArray Seeded { get; }

        public Command EarlyAdd { get; }

        /// <summary>
        /// Hands one request to the extension; returns its first command.
        /// </summary>
        public Command Send(params Command[] commands)
        {
            var group = new CommandGroup();
            group.AddRange(commands);
            Listener.Handle(group);
            // Only the request's result is checked here; the results of the single commands are
            // left to each test.
            Assert.Equal(ErrorValue.HMI_S_OK, group.Result);
            // Called with no commands, this index throws after the empty request was handled.
            return commands[0];
        }

        public JArray Records()
        {
            // Assumes GetDataValue returns its records as a JSON array string.
            return JArray.Parse((string)Send(new Command("GetDataValue")).ReadValue);
        }
    }

    public class ServerExtensionTests : IClassFixture<ExtensionFixture>
    {
        private readonly ExtensionFixture host;

        public ServerExtensionTests(ExtensionFixture host)
        {
            this.host = host;
        }

        private static Command With(string mapping, string value)
        {
            return new Command(mapping) { WriteValue = value };
        }

        [Fact]
        public void InitThenWriteValueInitSeedsTenRecordsBeforeAnAddSentWithIt()
        {
            Assert.Equal(ErrorValue.HMI_S_OK, host.InitResult);
            Assert.Equal(ErrorValue.HMI_S_OK, host.EarlyAdd.ExtensionResult);
            // Ten seeded records plus the early add; index 10 holding "Early" shows seeding
            // finished before the add was stored.
            Assert.Equal(11, host.Seeded.Count);
            Assert.Equal("Early", (string)host.Seeded[10]["Test1"]);
            for (int i = 0; i < 10; i++)
            {
                Assert.Equal(i + 1, (int)host.Seeded[i]["Id"]);
                Assert.Equal("Example Data " + (i + 1), (string)host.Seeded[i]["Test1"]);
                // For i = 0: Id 1, "Example Data 1", Test2 11.
                Assert.Equal(i + 11, (int)host.Seeded[i]["Test2"]);
            }
        }

        [Fact]
        public void WriteValueAddStoresTheRecord()
        {
            var add = host.Send(With("WriteValueAdd", "{\"Test1\":\"Added\",\"Test2\":42,\"Test3\":true,\"ComboBox\":3}"));

            Assert.Equal(ErrorValue.HMI_S_OK, add.ExtensionResult);
            var added = host.Records().Single(r => (string)r["Test1"] == "Added");
            Assert.Equal(42, (int)added["Test2"]);
            Assert.True((bool)added["Test3"]);
            Assert.Equal(3, (int)added["ComboBox"]);

            // An insert the database refuses fails the command and stores nothing.
            int count = host.Records().Count;
            // The trigger aborts every insert into DataTable; the finally block drops it even when
            // the assertion fails, so later tests on the shared file can still insert.
            Sql("CREATE TRIGGER Refuse BEFORE INSERT ON DataTable BEGIN SELECT RAISE(ABORT, 'refused'); END");
            try
            {
                Assert.Equal(ErrorValue.HMI_E_EXTENSION, host.Send(With("WriteValueAdd", "{\"Test1\":\"Refused\"}")).ExtensionResult);
            }
            finally
            {
                Sql("DROP TRIGGER Refuse");
            }
            Assert.Equal(count, host.Records().Count);
        }

        /// <summary>
        /// Runs SQL on the extension's database file, beside the extension's own connections.
        /// </summary>
        private static void Sql(string text)
        {
            // The relative file name resolves against the process's working directory.
            using (var connection = new System.Data.SQLite.SQLiteConnection("Data Source=projectData.db"))
            using (var command = new System.Data.SQLite.SQLiteCommand(text, connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        [Fact]
        public void WriteValueDeleteRemovesTheRowAtThePosition()
        {
            var before = host.Records();

            // "0" is a position in the read-back order, so the removed Id is taken from before[0],
            // not assumed to be 0.
            var delete = host.Send(With("WriteValueDelete", "0"));

            Assert.Equal(ErrorValue.HMI_S_OK, delete.ExtensionResult);
            var after = host.Records();
            Assert.Equal(before.Count - 1, after.Count);
            Assert.DoesNotContain(after, r => (int)r["Id"] == (int)before[0]["Id"]);
        }

        [Fact]
        public void WriteValueDeleteOutOfRangeDeletesNothingAndNotANumberFails()
        {
            int count = host.Records().Count;

            // A position past the end is expected to succeed and remove nothing, while text that
            // is not a number fails the command.
            Assert.Equal(ErrorValue.HMI_S_OK, host.Send(With("WriteValueDelete", "1000")).ExtensionResult);
            var bad = host.Send(With("WriteValueDelete", "abc"));

            Assert.Equal(count, host.Records().Count);
            Assert.Equal(ErrorValue.HMI_E_EXTENSION, bad.ExtensionResult);
            Assert.StartsWith("Calling command 'WriteValueDelete' failed!", bad.ResultString);
        }

        [Fact]
        public void UnknownMappingAndMalformedJsonFailOnlyTheirCommand()
        {
            var unknown = new Command("NoSuchCommand");
            var add = With("WriteValueAdd", "{\"Test1\":");
            var read = new Command("GetDataValue");

            // Three commands in one request: the assertions below expect the two failures to leave
            // the third command's read untouched.
            host.Send(unknown, add, read);

            Assert.Equal(ErrorValue.HMI_E_EXTENSION, unknown.ExtensionResult);
            Assert.Equal("Unknown command 'NoSuchCommand' not handled.", unknown.ResultString);
            Assert.Equal(ErrorValue.HMI_E_EXTENSION, add.ExtensionResult);
            Assert.StartsWith("Calling command 'WriteValueAdd' failed!", add.ResultString);
            Assert.Equal(ErrorValue.HMI_S_OK, read.ExtensionResult);
            Assert.StartsWith("[", (string)read.ReadValue);
        }
    }
}
