/*
 * End-to-end tests that run the built console program against a fake tuner served by HttpListener
 * on loopback. Each test feeds the program's standard input and checks both what it prints and the
 * files it writes under a "channels" folder. Each test creates its own temporary folder, builds a
 * lineup XML with Lineup, and calls Run. Run answers a single request and reads the program's
 * output to its end. The checks cover one file per channel holding address:number, removal of old
 * files, colon stripping, rejection of path-escaping names, and retrying after an unreachable
 * address.
 */
namespace Channel_Generator.Tests
{
    using System.Diagnostics;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using Xunit;

    public class ProgramTests
    {
        const string Done = "Done... Press any key to exit";

        /// <summary>
        /// Binding to port 0 lets the OS choose an unused port. The probe is then stopped so that
        /// port number can be used by the caller.
        /// </summary>
        static int FreePort() {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Inserts values without XML escaping. For example, ("2.1", "City One") becomes
        /// &lt;Program&gt;&lt;GuideNumber&gt;2.1&lt;/GuideNumber&gt;&lt;GuideName&gt;City
        /// One&lt;/GuideName&gt;&lt;/Program&gt;.
        /// </summary>
        static string Lineup(params (string Number, string Name)[] channels) {
            return "<Lineup>" + string.Concat(channels.Select(c => $"<Program><GuideNumber>{c.Number}</GuideNumber><GuideName>{c.Name}</GuideName></Program>")) + "</Lineup>";
        }

        // Starts the tuner on a free loopback port, answering /lineup.xml with the lineup, then runs the
        // built program in the folder as a user does, typing what input makes of the tuner's address.
        // Returns what the program printed and the tuner's address.
        static (string Output, string Address) Run(string folder, string lineup, Func<string, string> input) {
            string address = "127.0.0.1:" + FreePort();
            using var tuner = new HttpListener();
            tuner.Prefixes.Add("http://" + address + "/");
            tuner.Start();
            // GetContextAsync is called once, so only the first request is answered and any path
            // other than /lineup.xml gets a 404. OnlyOnRanToCompletion skips the handler if the
            // wait ends some other way, such as the listener being disposed.
            tuner.GetContextAsync().ContinueWith(request => {
                var response = request.Result.Response;
                if (request.Result.Request.Url!.AbsolutePath == "/lineup.xml") {
                    response.OutputStream.Write(Encoding.UTF8.GetBytes(lineup));
                }
                else {
                    response.StatusCode = 404;
                }
                response.Close();
            }, TaskContinuationOptions.OnlyOnRanToCompletion);

            // The working directory is the test folder, so the program's relative channels folder
            // is created there.
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Channel-Generator.dll")) {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var process = Process.Start(start)!;
            process.StandardInput.Write(input(address));
            // Closing stdin marks the end of input, so the program cannot wait forever for more
            // lines.
            process.StandardInput.Close();
            // Output is read to the end before WaitForExit, so a full output pipe cannot hold the
            // process open.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (output, address);
        }

        static string ChannelFile(string folder, string name) {
            return Path.Combine(folder, "channels", name + ".hdrun");
        }

        [Fact]
        public void WritesOneFilePerChannel() {
            string folder = Directory.CreateTempSubdirectory().FullName;
            var channels = new[] { ("2.1", "City One"), ("7.1", "Weather") };
            var (output, address) = Run(folder, Lineup(channels), a => a + "\n");

            foreach (var (number, name) in channels) {
                Assert.Contains($"({number}) - {name}", output);
                Assert.Equal(address + ":" + number, File.ReadAllText(ChannelFile(folder, $"({number}) - {name}")).TrimEnd());
            }
            Assert.Equal(2, Directory.GetFiles(Path.Combine(folder, "channels")).Length);
            Assert.Contains(Done, output);
        }

        [Fact]
        public void WritesAFreshFolderStripsColonsAndSkipsNamesOutsideIt() {
            string folder = Directory.CreateTempSubdirectory().FullName;
            // Tests that this old file disappears, meaning the program starts from an empty
            // channels folder.
            string stale = ChannelFile(folder, "stale");
            Directory.CreateDirectory(Path.GetDirectoryName(stale)!);
            File.WriteAllText(stale, "old");
            // "News: Live" should lose its colon. The 2.1 entry, listed after the rejected name,
            // shows that processing continues past it.
            var (output, _) = Run(folder, Lineup(("5.1", "News: Live"), ("9.1", "/../../escape"), ("2.1", "City One")), a => a + "\n");

            Assert.False(File.Exists(stale));
            Assert.True(File.Exists(ChannelFile(folder, "(5.1) - News Live")));
            Assert.Contains("Channel file name is not valid: (9.1) - /../../escape", output);
            // No file may land directly in the test folder from the escaping name.
            Assert.Empty(Directory.GetFiles(folder));
            Assert.True(File.Exists(ChannelFile(folder, "(2.1) - City One")));
        }

        [Fact]
        public void ReportsAnUnreachableTunerAndAsksAgain() {
            string folder = Directory.CreateTempSubdirectory().FullName;
            // The first line points at a port with nothing listening. The program must report this
            // and prompt again before the real address is typed.
            var (output, address) = Run(folder, Lineup(("2.1", "City One")), a => "127.0.0.1:" + FreePort() + "\n" + a + "\n");

            Assert.Matches(@"Unable to connect to HDHOMERUN - Please verify connectivity and try again\s+Enter the IP Address", output);
            Assert.Equal(address + ":2.1", File.ReadAllText(ChannelFile(folder, "(2.1) - City One")).TrimEnd());
            Assert.Contains(Done, output);
        }
    }
}
