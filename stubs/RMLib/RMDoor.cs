// Stand-in for RMDoor of the RandM.RMLib door library, which no registry serves. It reads the
// door32.sys drop file and talks through the local console whatever the comm type: the socket
// handle is read, not used.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;

namespace RandM.RMLib
{
    public class DropInfo
    {
        public int SocketHandle { get; set; }
        public string Alias { get; set; }
        public int Node { get; set; }
    }

    public class Session
    {
        // Seconds that ReadKey waits for a key.
        public int MaxIdle { get; set; } = 300;
    }

    public class RMDoor : IDisposable
    {
        // Keys from the console, -1 at the end of input.
        private readonly BlockingCollection<int> _Keys = new BlockingCollection<int>();
        private bool _HungUp;

        public DropInfo DropInfo { get; } = new DropInfo();
        public Session Session { get; } = new Session();
        public bool StripLF { get; set; }
        public Action OnStatusBar { get; set; }
        public Action OnTimeUp { get; set; }
        public Action OnTimeOut { get; set; }
        public Action OnHangUp { get; set; }

        public RMDoor()
        {
            // The drop file is named by -D<path> or /D<path>; the first argument is the program.
            string arg = Environment.GetCommandLineArgs().Skip(1)
                .FirstOrDefault(a => a.Length > 2 && (a[0] == '-' || a[0] == '/') && char.ToUpper(a[1]) == 'D');
            if (arg == null)
                throw new ArgumentException("No drop file: start the door with -D<path to door32.sys>.");
            // door32.sys: one value a line; line 2 is the socket handle, 7 the alias, 11 the node.
            string dropFile = arg.Substring(2);
            string[] lines = File.ReadAllLines(dropFile);
            if (lines.Length < 11)
                throw new InvalidDataException(dropFile + " has " + lines.Length + " lines; door32.sys has 11.");
            DropInfo.SocketHandle = int.Parse(lines[1]);
            DropInfo.Alias = lines[6];
            DropInfo.Node = int.Parse(lines[10]);

            new Thread(ReadInput) { IsBackground = true }.Start();
        }

        private void ReadInput()
        {
            int ch;
            do
            {
                ch = Console.IsInputRedirected ? Console.In.Read() : Console.ReadKey(true).KeyChar;
                _Keys.Add(ch);
            } while (ch != -1);
        }

        // Returns the next key, or null when Session.MaxIdle passes (after OnTimeOut) or the
        // caller has hung up (after OnHangUp).
        public char? ReadKey()
        {
            while (!_HungUp)
            {
                if (!_Keys.TryTake(out int ch, Session.MaxIdle * 1000))
                {
                    OnTimeOut?.Invoke();
                    return null;
                }
                if (ch == -1)
                    _HungUp = true;
                else if (ch != '\n' || !StripLF)
                    return (char)ch;
            }
            OnHangUp?.Invoke();
            return null;
        }

        public void Write(string text)
        {
            Console.Write(text);
        }

        public void WriteLn(string text)
        {
            Console.Write(text + "\r\n");
        }

        public void GotoXY(int x, int y)
        {
            Console.Write("\u001B[" + y + ";" + x + "H");
        }

        // Writes the file when it exists. Both doors pass 0 as n, which is not used here.
        public bool DisplayFile(string fileName, int n)
        {
            if (!File.Exists(fileName))
                return false;
            Console.Write(File.ReadAllText(fileName));
            return true;
        }

        public void ClearBuffers()
        {
            while (_Keys.TryTake(out int ch))
                _HungUp |= ch == -1;
            Console.Out.Flush();
        }

        // The local console has nothing else to close, so a second Dispose does no harm.
        public void Dispose()
        {
            Console.Out.Flush();
        }
    }
}
