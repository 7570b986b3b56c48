/*
 * Wires the data pipeline by hand, with no window: wizard-added inputs feed DataRelayService,
 * routing forwards their data to outputs, definitions split comma-separated sentences into named
 * fields that drive the data clock and the location, and logging writes lines to a path built from
 * templates. FixedClock at Time makes parsed paths and log timestamps predictable, and
 * InlineDispatcher makes view-model updates visible at once. Each test instance works in its own
 * temporary directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DravaFen.Features.Data;
using DravaFen.Features.DataSync;
using DravaFen.Features.Location;
using DravaFen.Features.Stills;
using DravaFen.Services;
using Newtonsoft.Json;
using SoldeNia.Core;
using SoldeNia.Core.Features.DefinedData;
using SymeBex;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;
using SymeBex.Interfaces;
using SymeBex.Services;
using SymeBex.ViewModels;
using static DravaFen.Tests.Communicators.NetworkCommunicatorTests;

namespace DravaFen.Tests.Data
{
    // Data inputs set up by the wizard, relayed, routed, defined, timed and logged.
    public class DataFlowTests : IDisposable
    {
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "data-" + Guid.NewGuid())).FullName;

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// 1 May 2024, 13:45:02.123: the source of "20240501", "1345" and "134502.123" in the
        /// expected paths and log line.
        /// </summary>
        internal static readonly DateTime Time = new DateTime(2024, 5, 1, 13, 45, 2, 123);

        /// <summary>
        /// Binds port 0 to learn a free port and releases it on return; within this class it hides
        /// the imported FreePort.
        /// </summary>
        private static EthernetAddress FreePort()
        {
            using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            return new EthernetAddress(IPAddress.Loopback, ((IPEndPoint)probe.Client.LocalEndPoint).Port);
        }

        /// <summary>
        /// The four kinds the wizard offers; only the broadcast type differs between inputs and
        /// outputs.
        /// </summary>
        private static DataSelectionVM Kinds(Type broadcast) => new(new[]
        {
            Tuple.Create(typeof(NamedUDPCommunicator), "UDP", (ICommunicator)null),
            Tuple.Create(typeof(NamedTCPCommunicator), "TCP", (ICommunicator)null),
            Tuple.Create(typeof(NamedSerialCommunicator), "Serial", (ICommunicator)null),
            Tuple.Create(broadcast, "UDP Broadcast", (ICommunicator)null)
        });

        [Fact]
        public async Task WizardInputIsRelayedAndRoutedToAnOutput()
        {
            var relay = new DataRelayService();
            var inputs = new DataIOCollectionVM(relay, 0, new InlineDispatcher());
            var wizard = new DataWizardService(inputs, relay, "Input");
            var selection = Kinds(typeof(NamedUDPBroadcastListener));
            // Choosing an entry makes a communicator of that entry's type.
            selection.Selected = selection.Communicators.Last();
            Assert.IsType<NamedUDPBroadcastListener>(selection.Communicator);
            selection.Selected = selection.Communicators.First();
            var input = Assert.IsType<NamedUDPCommunicator>(selection.Communicator);
            input.Name = "Sonar";
            input.Address = FreePort();
            // Adding connects the input and puts it in the collection, where ToString shows its
            // Name.
            Assert.True(await wizard.AddAsync(input));
            Assert.Equal("Sonar", Assert.Single(inputs.Communicators).ToString());

            // A UDP output pointed at its own port hears what the routing sends it.
            var outputs = Kinds(typeof(NamedObservableUDPBroadcaster));
            outputs.Selected = outputs.Communicators.First();
            var output = (NamedUDPCommunicator)outputs.Communicator;
            // Connected to a new free port of its own, so it hears what is sent to it.
            Assert.True(await output.ConnectAsync(FreePort()));
            // Routes the input's data to the output.
            new DataRoutingVM(new DataRoutingService(relay), 0, new InlineDispatcher()) { InputToAdd = input }.Add(output);
            var routed = Next<string>(h => output.DataReceived += h);
            using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                await peer.SendAsync(Encoding.UTF8.GetBytes("$SDDBT,12.3"), new IPEndPoint(IPAddress.Loopback, ((EthernetAddress)input.Address).Port));
            Assert.Equal("$SDDBT,12.3", await routed);
            // The wizard also keeps the latest data the relay carried.
            Assert.Equal("$SDDBT,12.3", wizard.LatestData);
            await input.DisconnectAsync();
            await output.DisconnectAsync();

            // A link that does not connect is not added.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            closed.Stop();
            var tcp = new NamedTCPCommunicator { Address = new EthernetAddress(IPAddress.Loopback, ((IPEndPoint)closed.LocalEndpoint).Port) };
            Assert.False(await wizard.AddAsync(tcp));
            // The failed link was not added, so only the Sonar input remains.
            Assert.Single(inputs.Communicators);
        }

        [Fact]
        public void ShippedDefinitionsNameTheFieldsTheConsumersRead()
        {
            // Read as ViewModelLocator reads it from beside the program.
            var definitions = JsonConvert.DeserializeObject<List<DataDefinition>>(File.ReadAllText(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "datadefinitions.json")));
            // Several sentences separated by newlines are defined at once; each header's fields
            // are named by index in the shipped file.
            var defined = new DataDefiningService(definitions).Define(
                "$GPRMC,123519.50,A,4807.038,N,01131.000,E,022.4,084.4,230394,003.1,W*6A\n" +
                "$GPGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*47\n" +
                "$SDDPT,12.5,0.3*6C\n$SDDBT,7.8,f,2.4,M,1.3,F*0B\n$HEHDT,274.07,T*03");

            Assert.Equal("123519.50", defined["Time"]);
            Assert.Equal("230394", defined["Date"]);
            Assert.Equal(("4807.038", "N", "01131.000", "E"), (defined["Latitude"], defined["LatitudeRef"], defined["Longitude"], defined["LongitudeRef"]));
            Assert.Equal("545.4", defined["OrthometricHeight"]);
            Assert.Equal("12.5", defined["Depth"]);
            // In "$SDDBT,7.8,f,2.4,M,…" the value before "M" is field 3, "2.4".
            Assert.Equal("2.4", defined["AltitudeMeter"]);
            Assert.Equal("274.07", defined["Heading"]);
        }

        [Fact]
        public async Task DefinedDataSetsTheDataClockAndTheLocation()
        {
            var relay = new DataRelayService();
            var gps = new CompositeDataReceiver();
            var other = new CompositeDataReceiver();
            relay.Add(gps);
            relay.Add(other);
            // One definition, for $GPRMC only, naming fields by index.
            var parsing = new DataDefinitionParsingService(relay, new DataDefiningService(new[]
            {
                new DataDefinition { Header = "$GPRMC", Definitions = { { 1, "Time" }, { 3, "Latitude" }, { 4, "LatitudeRef" }, { 5, "Longitude" }, { 6, "LongitudeRef" }, { 9, "Date" } } }
            }));
            // The clock takes readings only from gps.
            var clock = new DataTimeSource(parsing) { DataSource = gps };
            var collection = new DataIOCollectionVM(relay, 0, new InlineDispatcher());
            var clockVM = new DataTimeSourceVM(-1, collection, clock);
            var location = new LocationService(parsing, new InlineDispatcher());

            // Before a reading of the chosen source the clock is the computer's.
            await other.SendAsync("$GPRMC,101010,A,4807.038,S,01131.000,W,0,0,010199");
            Assert.InRange(clock.Now(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            Assert.Equal(DateTime.MinValue, clockVM.LatestData);
            await gps.SendAsync("$GPRMC,123519.50,A,4807.038,N,01131.000,E,022.4,084.4,230394");
            // "123519.50" reads as 12:35:19.500 and "230394" as 23 March 1994, day first.
            var read = new DateTime(1994, 3, 23, 12, 35, 19, 500);
            Assert.Equal(read, clockVM.LatestData);
            // After a reading the clock runs on from the time read.
            Assert.InRange(clock.Now(), read, read.AddMinutes(1));

            // Only the first fix of a minute is kept, as signed degrees.
            Assert.Equal("-48.117300, -11.516667", location.Location);
            Assert.Single(location.Locations);
            Assert.Throws<ArgumentException>(() => LocationService.NmeaToDecimalDegrees("", "N"));

            // A time that does not read, or a line no definition names, leaves the clock.
            await gps.SendAsync("$GPRMC,noon,A");
            await gps.SendAsync("$SDDBT,12.3");
            Assert.Equal(read, clockVM.LatestData);
            // Adding an input to the collection resets the view model's LatestData to MinValue.
            collection.Add(new CompositeDataReceiver());
            Assert.Equal(DateTime.MinValue, clockVM.LatestData);
        }

        [Fact]
        public async Task DataIsLoggedToTheParsedPathWithTheTimeSource()
        {
            var clock = new FixedClock(Time);
            var relay = new DataRelayService();
            var source = new CompositeDataReceiver();
            relay.Add(source);
            var logging = new DataLoggingService(relay, SoldeNiaLogger.Instance, clock);
            var parser = new PathParsingService(0, () => "Data", clock, "Data");
            var pathService = new PathService(0, parser);
            // ${type} becomes "Data", the date tokens 20240501, ${channelname} "Data" from the
            // lambda, and ${HH}${mm} 1345, as expected below.
            var vm = new DataLoggingVM(pathService, logging, 0) { Directory = new DirectoryInfo(dir), DirectoryTemplate = "${type}_${yyyy}${MM}${dd}", Filename = "${channelname}-${HH}${mm}" };
            var expected = Path.Combine(dir, "Data_20240501", "Data-1345.csv");
            Assert.Equal(expected, pathService.GetParsedPath("csv"));
            // An empty path throws instead of being ignored.
            Assert.Throws<ArgumentException>(() => logging.StartLogging(""));

            // The view model's full template plus ".csv", parsed with the fixed clock, gives the
            // same expected path.
            logging.StartLogging(parser.Parse(vm.GetFullPathTemplate() + ".csv"));
            var logged = Next<FileInfo>(h => logging.DataLogged += h);
            // Trailing spaces and the line break are trimmed from what is logged.
            await source.SendAsync("DEPTH 12.5  \r\n");
            Assert.Equal(expected, (await logged).FullName);
            Assert.Equal(expected, vm.LatestLogFile.FullName);

            // A relative path, or stopped logging, writes nothing.
            logging.StartLogging("relative.csv");
            await source.SendAsync("a");
            logging.StopLogging();
            await source.SendAsync("b");
            // Gives any late write time to land before the file is read.
            await Task.Delay(200);
            // Each line is the clock's time as yyyy-MM-dd HHmmss.fff, a comma, and the trimmed
            // data.
            Assert.Equal(new[] { "2024-05-01 134502.123,DEPTH 12.5" }, File.ReadAllLines(expected));
        }

        [Fact]
        public void PathTemplatesFillTimeChannelAndTypeTokens()
        {
            var name = "Port";
            // Channel 2, with the name read through the lambda on each Parse, so changing name
            // below changes the output.
            var parser = new PathParsingService(2, () => name, new FixedClock(Time), "Stills");
            var template = Path.Combine(dir, "${type}", "${channelname}_${channel}", "${yyyy}-${MM}-${dd} ${HH}${mm}${ss}.${fff} ${tag}");
            // ${tag} is not a known token and stays as written.
            Assert.Equal(Path.Combine(dir, "Stills", "Port_2", "2024-05-01 134502.123 ${tag}"), parser.Parse(template));
            name = "Bow";
            var at = new DateTime(2023, 12, 31, 23, 59, 58, 7);
            // overrideDate replaces the clock's time, and ${fff} pads 7 ms to "007".
            Assert.Equal(Path.Combine(dir, "Stills", "Bow_2", "2023-12-31 235958.007 ${tag}"), parser.Parse(template, overrideDate: at));

            // Time only, or time and type; the other tokens stay for later.
            Assert.Equal("${channelname}/20240501", parser.ParseTime("${channelname}/${yyyy}${MM}${dd}"));
            // The static Parse fills the time tokens and puts the given type, here "${type}"
            // itself, in place of ${type}.
            Assert.Equal("${type}_2023_${channel}", PathParsingService.Parse("${type}_${yyyy}_${channel}", at, "${type}"));
            // ParseChannel fills only the channel number and name.
            Assert.Equal("current_3.csv", PathParsingService.ParseChannel("${channelname}_${channel}.csv", 3, "current"));
            // With the second argument true, Parse also creates the parsed path's directory.
            Assert.True(Directory.Exists(Path.GetDirectoryName(parser.Parse(template, true))));
        }
    }
}
