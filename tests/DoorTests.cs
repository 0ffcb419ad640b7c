/*
 * Drives Aldalix and VelneFen.Settings as child processes through Bbs, each test in its own temp
 * folder with a door32.sys drop file, then checks the screen text and the files the door leaves
 * behind. The Aldalix tests start a Python release server on a free loopback port and hand its
 * address to the door as its HTTP proxy. The settings tests lay the folder out with a shell script
 * and run the same toggle twice, expecting it on after the first run and off after the second.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Doors.Tests
{
    // Runs a door as a BBS does: a process in a fresh working folder, with -D<door32.sys> and the
    // door's parameters, a key on standard input and the screen read from standard output.
    static class Bbs
    {
        public static readonly string Bin = AppContext.BaseDirectory;
        /// <summary>
        /// Climbs four folders up from the test output folder to reach the stubs scripts.
        /// </summary>
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs"));

        public static string NewFolder()
        {
            // The "door" prefix names a fresh, unique folder on every call, so tests never see
            // each other's files.
            return Directory.CreateTempSubdirectory("door").FullName;
        }

        public static string DropFile(string folder, string alias)
        {
            string path = Path.Combine(folder, "door32.sys");
            File.WriteAllLines(path, new[] { "0", "0", "0", "Test BBS", "1", "Real Name", alias, "10", "60", "1", "1" });
            // Returns the argument, not the path; RMDoor reads the file named after its "-D".
            return "-D" + path;
        }

        public static Process Start(string program, string folder, string proxy, params string[] args)
        {
            var start = new ProcessStartInfo(program) { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            start.Environment["http_proxy"] = proxy;
            return Process.Start(start);
        }

        public static string Run(string door, string folder, string proxy, params string[] args)
        {
            // The door's dll path goes first, so dotnet runs it with the door's own arguments
            // after it.
            using (Process process = Start("dotnet", folder, proxy, [Path.Combine(Bin, door + ".dll"), .. args]))
            {
                // One carriage return is the only key. Closing input makes RMDoor queue -1 next,
                // so a second ReadKey hangs up at once instead of waiting out MaxIdle (300 s).
                process.StandardInput.Write("\r");
                process.StandardInput.Close();
                // Output is read to the end before WaitForExit, so the door cannot stall on a full
                // output pipe while the test waits for it.
                string screen = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return screen;
            }
        }
    }

    public class AldalixTests
    {
        // Serves the folder releases with stubs/release-server.py and runs Aldalix through it.
        static string RunWithReleases(string releases, string folder)
        {
            // Port 0 lets the system pick a free port; the listener is stopped so the Python
            // server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using (Process server = Bbs.Start("python3", folder, null, Path.Combine(Bbs.Stubs, "release-server.py"), port.ToString(), releases))
            {
                try
                {
                    // Retries until the server accepts a connection. Only the first 100 failures
                    // are caught, at 100 ms apart, so after about 10 s the SocketException ends
                    // the test.
                    for (int i = 0; ; i++)
                    {
                        try { new TcpClient("127.0.0.1", port).Dispose(); break; }
                        catch (SocketException) when (i < 100) { Thread.Sleep(100); }
                    }
                    return Bbs.Run("Aldalix", folder, "http://127.0.0.1:" + port, Bbs.DropFile(folder, "Sam"));
                }
                finally
                {
                    // The server is killed in finally, so it does not outlive a door run that
                    // throws.
                    server.Kill();
                }
            }
        }

        [Fact]
        public void Without_a_drop_file_the_door_logs_why()
        {
            string folder = Bbs.NewFolder();
            // No drop-file argument, so RMDoor throws; the door is expected to write that message
            // to error.log in its working folder.
            Bbs.Run("Aldalix", folder, null);
            Assert.Contains("drop file", File.ReadAllText(Path.Combine(folder, "error.log")));
        }

        [Fact]
        public void The_latest_release_is_drawn_into_its_slots()
        {
            string folder = Bbs.NewFolder();
            // The server's root is releases, and whatsnew.json sits under its announce folder.
            string releases = Directory.CreateDirectory(Path.Combine(folder, "releases/announce")).FullName;
            string json = "{\"Title\":\"T\",\"Filename\":\"F.ZIP\",\"Owner\":\"O\",\"ReleaseType\":\"RT\",\"Platform\":\"P\",\"BBSSoft\":\"B\","
                + "\"ReleaseDate\":\"RD\",\"Desc\":\"D1\",\"Desc2\":\"D2\",\"Desc3\":\"D3\",\"Desc4\":\"D4\"}";
            File.WriteAllText(Path.Combine(releases, "whatsnew.json"), json);

            string screen = RunWithReleases(Path.GetDirectoryName(releases), folder);

            Assert.Contains("Title:", screen);
            // Each slot is a cursor move to row;column, bold, colour 36 or 37, then the value and
            // a carriage return; for example "4;44H…T" puts Title at row 4, column 44.
            foreach (string slot in new[] { "4;44H\u001B[1m\u001B[36mT\r", "5;45H\u001B[1m\u001B[37mF.ZIP\r", "8;44H\u001B[1m\u001B[37mO\r",
                "8;62H\u001B[1m\u001B[37mRT\r", "10;54H\u001B[1m\u001B[36mP\r", "11;58H\u001B[1m\u001B[36mB\r", "12;58H\u001B[1m\u001B[36mRD\r",
                "15;44H\u001B[1m\u001B[37mD1\r", "16;44H\u001B[1m\u001B[37mD2\r", "17;44H\u001B[1m\u001B[37mD3\r", "18;44H\u001B[1m\u001B[37mD4\r" })
                Assert.Contains("\u001B[" + slot, screen);
            // The downloaded JSON is expected unchanged in the test output folder, not in the
            // working folder.
            Assert.Equal(json, File.ReadAllText(Path.Combine(Bbs.Bin, "whatsnew.json")));
        }

        [Fact]
        public void A_release_the_server_does_not_have_is_logged()
        {
            string folder = Bbs.NewFolder();

            // An empty server root, so the request for whatsnew.json fails with a 404 and no Title
            // slot is drawn.
            string screen = RunWithReleases(Directory.CreateDirectory(Path.Combine(folder, "empty")).FullName, folder);

            Assert.Contains("404", File.ReadAllText(Path.Combine(folder, "error.log")));
            Assert.DoesNotContain("\u001B[4;44H", screen);
        }
    }

    public class SettingsTests
    {
        /// <summary>
        /// On Linux a backslash is an ordinary character, so Path.Combine(folder, Ini) names one
        /// file directly inside the folder.
        /// </summary>
        const string Ini = @"c:\bbs\settings\2factor\Sam.ini";

        // A working folder laid out by stubs/settings-folder.sh, as the README tells a sysop.
        static string SettingsFolder()
        {
            string folder = Bbs.NewFolder();
            Bbs.Start("sh", folder, null, Path.Combine(Bbs.Stubs, "settings-folder.sh"), folder).WaitForExit();
            return folder;
        }

        [Fact]
        public void Two_factor_login_is_turned_on_then_off()
        {
            string folder = SettingsFolder();
            string drop = Bbs.DropFile(folder, "Sam");

            string screen = Bbs.Run("VelneFen.Settings", folder, null, drop, "/Z2fa");
            string ini = File.ReadAllText(Path.Combine(folder, Ini));
            // The key has 16 characters from the Base32 alphabet, followed by an escape sequence.
            string code = Regex.Match(screen, "2FA Key: ([A-Z2-7]{16})\u001B").Groups[1].Value;
            Assert.Equal(16, code.Length);
            Assert.Matches(@"TwoFactorAuth\s*=\s*True", ini);
            Assert.Matches(@"TwoFactorAuthCode\s*=\s*" + code, ini);

            Bbs.Run("VelneFen.Settings", folder, null, drop, "/Z2fa");
            ini = File.ReadAllText(Path.Combine(folder, Ini));
            Assert.Matches(@"TwoFactorAuth\s*=\s*False", ini);
            // Turning the option off keeps the code in the ini file.
            Assert.Contains(code, ini);
        }

        [Fact]
        public void Ssh_access_is_turned_on_then_off()
        {
            string folder = SettingsFolder();
            // An alias with $ and a backtick, to check how the door escapes it.
            string script = Path.Combine(folder, @"c:\bbs\settings\winsshd\Ev$l`x.txt");
            string accounts = Path.Combine(folder, "winsshd-accounts.txt");
            string drop = Bbs.DropFile(folder, "Ev$l`x");

            string screen = Bbs.Run("VelneFen.Settings", folder, null, drop, "/Zsshd");
            string pass = Regex.Match(screen, "Your Password: ([A-Za-z0-9]{8})").Groups[1].Value;
            string[] lines = File.ReadAllLines(script);
            // Every $ and backtick in the alias is expected with a backtick in front of it.
            Assert.Contains("virtAccount = \"Ev`$l``x\"", lines[1]);
            Assert.Contains("virtPassword.Set(\"" + pass + "\")", lines[2]);
            Assert.Equal("Ev$l`x\t" + pass + "\n", File.ReadAllText(accounts));

            screen = Bbs.Run("VelneFen.Settings", folder, null, drop, "/Zsshd");
            Assert.Contains("You have disabled your SSH file access.", screen);
            Assert.False(File.Exists(script));
            Assert.Equal("", File.ReadAllText(accounts));
        }

        [Fact]
        public void An_alias_that_is_no_file_name_is_logged_and_toggles_nothing()
        {
            string folder = SettingsFolder();

            // "a/b" holds a path separator, so it cannot be a file name.
            Bbs.Run("VelneFen.Settings", folder, null, Bbs.DropFile(folder, "a/b"), "/Zsshd");

            string log = File.ReadAllText(Path.Combine(folder, @"c:\bbs\mystic\logs\settings.txt"));
            Assert.Contains("Line:", log);
            Assert.Contains("ArgumentException", log);
            Assert.False(File.Exists(Path.Combine(folder, "winsshd-accounts.txt")));
        }

        [Theory]
        [InlineData("/Zfoo")]
        [InlineData("/ZSSHD")]
        public void An_unknown_command_toggles_nothing(string command)
        {
            string folder = SettingsFolder();
            string drop = Bbs.DropFile(folder, "Sam");
            // The door's Windows-style paths are file names straight in the folder, so a count of
            // top-level files shows whether anything was written; "/ZSSHD" expects command names
            // to match case-sensitively.
            int files = Directory.GetFiles(folder).Length;

            Bbs.Run("VelneFen.Settings", folder, null, drop, command);

            Assert.Equal(files, Directory.GetFiles(folder).Length);
        }
    }
}
