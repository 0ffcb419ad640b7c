/*
 * A settings door program for a board system that toggles either SFTP account access or two-factor
 * login for the caller, chosen by a /Z command-line switch. Main opens the door session, reads the
 * caller's alias from the drop info, parses the command and dispatches to one toggle routine. Both
 * toggles keep per-user state in files named after the alias, which is why the alias is checked as
 * a file name first. Any exception ends the session and is appended to a log file with the top
 * frame's line number.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using RandM.RMLib;

namespace VelneFen.Settings {
    internal class Program {

        /// <summary>
        /// Filled from the door's drop info in Main and passed to whichever toggle runs.
        /// </summary>
        private static string _userName = "";
        /// <summary>
        /// Set by HandleCLPs; if it matches neither "sshd" nor "2fa", Main shows nothing and exits.
        /// </summary>
        private static string _Command = "";
        private static string _winSSHDScript = @"c:\bbs\settings\winsshd.bat";
        private static string _winSSHDDeleteUser = @"c:\bbs\settings\rmSSHAccount.exe";

        /// <summary>
        /// 62 symbols, which RandomString relies on for its rejection bound.
        /// </summary>
        private const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        private static readonly RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();

        static RMDoor Door;
        private static void Main(string[] args) {
            try {
                using (Door = new RMDoor()) {
                    Crt.SetWindowSize(80, 26);
                    Crt.Window(1, 1, 80, 25);

                    Door.OnStatusBar = null;
                    Door.OnTimeUp = null;

                    // Both timeout and hang-up dispose the door, ending the session whatever
                    // screen is showing.
                    Door.OnTimeOut = DefaultOnTimeOut;
                    Door.OnHangUp = DefaultOnHangUp;
                    Door.Session.MaxIdle = 300;

                    _userName = Door.DropInfo.Alias.ToString();

                    // handle command line parameters
                    HandleCLPs(Environment.GetCommandLineArgs());

                    switch (_Command) {
                        case "sshd":
                            ToggleSSHD(_userName);
                            break;

                        case "2fa":
                            ToggleTwoFactorAuth(_userName);
                            break;
                    }

                    Door.ClearBuffers();
                    Door.Dispose();
                }
            } catch (Exception e) {
                var st = new StackTrace(e, true);
                // Get the top stack frame
                var frame = st.GetFrame(0);
                // Get the line number from the stack frame
                var line = frame.GetFileLineNumber();
                // GetFileLineNumber returns 0 when no debug symbols are available, so the logged
                // line can be 0.
                File.AppendAllText(@"c:\bbs\mystic\logs\settings.txt",
                                   DateTime.Now + " - Line: " + line + Environment.NewLine + e + Environment.NewLine +
                                   Environment.NewLine);
            }
        }

        static void ToggleSSHD(string userName) {

            EnsureValidFileName(userName);

            DisplayAnsi("sftp");

            // This per-user .txt file is both the script fed to the enable step and the only
            // record that access is on.
            if (File.Exists(@"c:\bbs\settings\winsshd\" + userName + ".txt")) {

                Door.GotoXY(16, 7);
                Door.Write(string.Format("Please wait..."));
                Thread.Sleep(1000);

                // Disabling first runs the removal tool with "rmVirt" and the quoted alias. It
                // waits for the tool to finish, then deletes the marker file, so a failed start
                // throws before the marker is lost.
                var startInfo2 = new ProcessStartInfo(_winSSHDDeleteUser) {
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Normal,
                    Arguments = "rmVirt " + QuoteArgument(userName)
                };

                Process proc2 = Process.Start(startInfo2);
                proc2.WaitForExit();
                File.Delete(@"c:\bbs\settings\winsshd\" + userName + ".txt");

                Door.GotoXY(16, 7);
                Door.Write(string.Format("You have disabled your SSH file access."));

                Door.GotoXY(38, 19);
                Door.Write(Ansi.TextColor(15) + "OK" + Ansi.TextColor(7) + " ");

                Door.ReadKey();
            } else {
                Door.GotoXY(16, 7);
                Door.Write(string.Format("Please wait..."));

                // A fresh password is made on every enable, so disabling and re-enabling is the
                // only way to change it.
                string pass = RandomString(8);
                // Alias and password are escaped because they are placed inside double-quoted
                // strings in the generated script lines.
                string[] lines = new string[] { "$cfg.settings.access.virtAccountsEx.new.SetDefaults()", "$cfg.settings.access.virtAccountsEx.new.virtAccount = \"" + EscapeScriptString(userName) + "\"", "$cfg.settings.access.virtAccountsEx.new.virtPassword.Set(\"" + EscapeScriptString(pass) + "\")", "$cfg.settings.access.virtAccountsEx.new.group = \"Virtual Users\"", "$cfg.settings.access.virtAccountsEx.NewCommit()" };
                // The script file must exist before _winSSHDScript runs, since it receives only
                // the alias and the file is found by that name.
                File.WriteAllLines(@"c:\bbs\settings\winsshd\" + userName + ".txt", lines);

                Thread.Sleep(1000);

                var startInfo = new ProcessStartInfo(_winSSHDScript) {
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Normal,
                    Arguments = QuoteArgument(userName)
                };

                Process proc = Process.Start(startInfo);
                proc.WaitForExit();

                Door.GotoXY(16, 9);
                Door.Write(string.Format("SSH (SFTP) file access has been enabled."));
                Door.GotoXY(16, 10);
                Door.Write(string.Format("Please use WinSCP or a similar SFTP client."));

                Door.GotoXY(16, 12);
                Door.Write("Hostname: bbs.oldboard.example");
                Door.GotoXY(16, 13);
                Door.Write("Port: 2222");
                Door.GotoXY(16, 14);
                Door.Write("Your Password: " + pass);

                Door.GotoXY(16, 17);
                Door.Write("Enable and disable to change password.");

                Door.GotoXY(38, 19);
                Door.Write(Ansi.TextColor(15) + "OK" + Ansi.TextColor(7) + " ");

                Door.ReadKey();
            }
        }

        static void ToggleTwoFactorAuth(string userName) {

            EnsureValidFileName(userName);

            DisplayAnsi("twofactorauth");

            Door.GotoXY(16, 7);
            Door.Write(string.Format("Please wait..."));

            // A missing file is seeded with 2FA off, so a first run always takes the enable
            // branch.
            if (!File.Exists(@"c:\bbs\settings\2factor\" + userName + ".ini")) {
                string[] lines = new string[] { "[USER]", "TwoFactorAuth=False", "TwoFactorAuthCode=0000000000000000" };
                File.WriteAllLines(@"c:\bbs\settings\2factor\" + userName + ".ini", lines);
            }

            var ini = new IniFile(@"c:\bbs\settings\2factor\" + userName + ".ini");

            var twoFa = ini.ReadString("USER", "TwoFactorAuth", "False");
            // Ten random characters become 10 UTF-8 bytes, or 80 bits. That is 16 five-bit groups,
            // so the key has 16 characters.
            var randString = RandomString(10);
            var key = GenerateStringFromKey(new BitArray(Encoding.UTF8.GetBytes(randString)));


            // Only the exact, case-sensitive "False" enables. Any other stored value, such as
            // "false" or "True", takes the disable path below.
            if (twoFa.Equals("False")) {
                ini.DeleteKey("USER", "TwoFactorAuth");
                ini.DeleteKey("USER", "TwoFactorAuthCode");

                ini.WriteString("USER", "TwoFactorAuth", "True");
                ini.WriteString("USER", "TwoFactorAuthCode", key);
                ini.Save();

                Door.GotoXY(16, 9);
                Door.Write(string.Format("Your account is now only accessable via two"));
                Door.GotoXY(16, 10);
                Door.Write(string.Format("factor authentication. Keep your key safe!"));

                Door.GotoXY(16, 12);
                Door.Write("2FA Key: " + key);

                Door.GotoXY(16, 14);
                Door.Write(string.Format("Use Authy, Google Authenticator, or"));
                Door.GotoXY(16, 15);
                Door.Write(string.Format("other TOTP generator."));

                Door.GotoXY(38, 19);
                Door.Write(Ansi.TextColor(15) + "OK" + Ansi.TextColor(7) + " ");

                Door.ReadKey();

                return;
            } 
  
            // Disabling rewrites only the flag, so the old TwoFactorAuthCode stays in the file
            // until the next enable replaces it.
            ini.DeleteKey("USER", "TwoFactorAuth");
            ini.WriteString("USER", "TwoFactorAuth", "False");
            ini.Save();

            Door.GotoXY(16, 7);
            Door.Write(string.Format("Your account is now accessable without two"));
            Door.GotoXY(16, 8);
            Door.Write(string.Format("factor authentication. Re-run to enable."));

            Door.GotoXY(38, 19);
            Door.Write(Ansi.TextColor(15) + "OK" + Ansi.TextColor(7) + " ");
            

            Door.ReadKey();
        }

        /// <summary>
        /// Rejection sampling keeps every symbol equally likely. 256 % 62 is 8, so bytes 248 to 255
        /// are redrawn and 0 to 247, four full cycles of 62, remain. For example, byte 70 gives 70
        /// % 62 = 8, which is 'I'.
        /// </summary>
        static string RandomString(int size) {
            var buffer = new char[size];
            var data = new byte[1];
            for (int i = 0; i < size; i++) {
                do {
                    rng.GetBytes(data);
                } while (data[0] >= 256 - (256 % chars.Length));
                buffer[i] = chars[data[0] % chars.Length];
            }
            return new string(buffer);
        }

        static string QuoteArgument(string value) {
            // Embedded quotes are removed, not escaped, so ab"c becomes "abc" and null becomes "".
            return "\"" + (value ?? "").Replace("\"", "") + "\"";
        }

        static void EnsureValidFileName(string value) {
            // Null or any character that is invalid in a file name, such as a backslash, throws.
            // Main catches and logs it before any file is touched. An empty alias passes.
            if (value == null || value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("Account name is not a valid file name.", "value");
        }

        static string EscapeScriptString(string value) {
            // Backticks are doubled first so that the backticks added for quotes and dollars are
            // not doubled again; a"$ becomes a`"`$.
            return (value ?? "").Replace("`", "``").Replace("\"", "`\"").Replace("$", "`$");
        }

        static bool DisplayAnsi(string fileName) {
            if (string.IsNullOrEmpty(fileName))
                return false;

            // The name is lower-cased, so "SFTP" and "sftp" load the same .ans screen.
            Door.DisplayFile(@"c:\bbs\settings\" + fileName.ToLower() + ".ans", 0);

            return false;
        }

        static string GenerateStringFromKey(BitArray ba) {
            try {
                var key = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".ToCharArray(); // This is everything written in BASE32

                var encoded = new StringBuilder();
                // Trailing bits that do not fill a five-bit group are dropped, so 12 bits give two
                // characters.
                ba.Length = (ba.Length - (ba.Length % 5));
                for (int i = 0; i < ba.Length; i += 5) {
                    int[] bits = new int[] { 0, 0, 0, 0, 0 };
                    if (ba.Get(i)) bits[0] = 1;
                    if (ba.Get(i + 1)) bits[1] = 1;
                    if (ba.Get(i + 2)) bits[2] = 1;
                    if (ba.Get(i + 3)) bits[3] = 1;
                    if (ba.Get(i + 4)) bits[4] = 1;
                    // BitArray built from bytes stores each byte's least significant bit first,
                    // and that first bit is weighted 16 here. Bits 1,0,0,1,1 give 16+2+1 = 19,
                    // which is 'T'.
                    int pos = (16 * bits[0]) + (8 * bits[1]) + (4 * bits[2]) + (2 * bits[3]) + (1 * bits[4]);
                    encoded.Append(key[pos].ToString());
                }
                return encoded.ToString();
            } catch (Exception e) {
                Console.WriteLine(e.Message);
                // On failure the message goes to the console, and the null result would be written
                // as the key.
                return null;
            }
        }

        static void DefaultOnTimeOut() {
            Door.Dispose();
        }

        static void DefaultOnHangUp() {
            Door.Dispose();
        }

        /// <summary>
        /// GetCommandLineArgs includes the executable path first. That path, like any argument
        /// shorter than two characters or not starting with / or -, is skipped.
        /// </summary>
        private static void HandleCLPs(string[] args) {
            foreach (string Arg in args) {
                if (Arg.Length >= 2) {
                    if ((Arg[0] == '/') || (Arg[0] == '-')) {
                        // Only the switch letter is upper-cased, so /z2fa works, but /ZSSHD gives
                        // "SSHD" and matches no command. A later /Z overwrites an earlier one.
                        char Parameter = Arg.ToUpper()[1];
                        string Value = Arg.Substring(2);
                        switch (Parameter) {

                            // /Z{Command}
                            case 'Z' :
                                _Command = Value;
                                break;

                        }
                    }
                }
            }
        }
    }
}
