/*
 * Shows a "what's new" release announcement to a BBS door user. Main opens an RMDoor session into
 * the shared static Door field and then calls StartProgram. StartProgram downloads a JSON release
 * record next to the executable, draws the sm_ann.ans screen and writes each release field at
 * fixed cursor positions in ANSI colors before waiting for a key. Errors are shown on screen or
 * appended to error.log.
 */
using System;
using RandM.RMLib;
using System.IO;
using System.Net;
using Newtonsoft.Json;



namespace Aldalix
{
    class Announce 
    {
        /// <summary>
        /// BaseDirectory normally ends with a directory separator, so file names are appended to it
        /// by plain string concatenation.
        /// </summary>
        public static string exePath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Shared by both methods and set only inside Main's using block, so StartProgram must run
        /// after that assignment or Door is null.
        /// </summary>
        private static RMDoor Door;
        public static void StartProgram()
        {
            //Create our webclient instance
            WebClient wc = new WebClient();
            // Then fetch the latest release info from the server
            try
            {
                // Overwrites any earlier copy of whatsnew.json. A network failure raises
                // WebException, which is not an IOException, so it skips the catch below and is
                // logged by Main instead.
                wc.DownloadFile("http://www.releases.example/announce/whatsnew.json", exePath + "whatsnew.json");
                // The background art is drawn first so the field values written below land on top
                // of it.
                Door.DisplayFile(exePath + "sm_ann.ans", 0 );
                if (File.Exists(exePath + "whatsnew.json") == true)
                {
                    using (StreamReader reader = new StreamReader(exePath + "whatsnew.json"))
                    {
                        var jsonfile = reader.ReadToEnd();
                        // The whole file is read into memory and mapped onto Release by property
                        // name.
                        Release rel = JsonConvert.DeserializeObject<Release>(jsonfile);
                        // GotoXY takes column then row, placing each value in a slot of
                        // sm_ann.ans. Each escape sets bold (1) and then a foreground color: 36 is
                        // cyan and 37 is white.
                        Door.GotoXY(44, 4);
                        Door.WriteLn("\u001B[1m\u001B[36m" + rel.Title);
                        Door.GotoXY(45, 5);
                        Door.WriteLn("\u001B[1m\u001B[37m" + rel.Filename);
                        Door.GotoXY(44, 8);
                        Door.WriteLn("\u001B[1m\u001B[37m" + rel.Owner);
                        Door.GotoXY(62, 8);
                        Door.WriteLn("\u001B[1m\u001B[37m" + rel.ReleaseType);
                        Door.GotoXY(54, 10);
                        Door.WriteLn("\u001B[1m\u001B[36m" + rel.Platform);
                        Door.GotoXY(58, 11);
                        Door.WriteLn("\u001B[1m\u001B[36m" + rel.BBSSoft);
                        Door.GotoXY(58, 12);
                        Door.WriteLn("\u001B[1m\u001B[36m" + rel.ReleaseDate);
                        Door.GotoXY(44, 15);
                        Door.WriteLn("\u001B[1m\u001B[37m" + rel.Desc);
                        Door.GotoXY(44, 16);
                        Door.WriteLn("\u001B[1m\u001B[37m" + rel.Desc2);
                        Door.GotoXY(44, 17);
                        Door.WriteLn("\u001B[1m\u001B[37m" + rel.Desc3);
                        Door.GotoXY(44, 18);
                        Door.WriteLn("\u001B[1m\u001B[37m" + rel.Desc4);
                        Door.GotoXY(50, 22);
                        Door.Write("\u001B[0m\u001B[37m[\u001B[1m\u001B[33mAldalix Productions\u001B[0m\u001B[37m]");
                        // Parks the cursor in the lower-right corner so it does not sit over the
                        // drawn text while waiting.
                        Door.GotoXY(76, 24);
                        Door.ReadKey();
                    }
                }
                else
                { 
                    Door.ReadKey();
                }
                }

               
                catch (IOException ex)
            {
                // Shows the message inside the session and waits for a key so the user can read it
                // before the door exits.
                Door.WriteLn(string.Format("Error reading from {0}. Message = {1}", exePath + "version.txt", ex.Message));
                Door.ReadKey();
                
            }

        

           
        }
        public static void Main(string[] args)
        {

            try
            {

                using (Door = new RMDoor())
                {
                    int socketHandle = Door.DropInfo.SocketHandle;
                    int node = Door.DropInfo.Node;
                    string name = Door.DropInfo.Alias;

                    Door.StripLF = true;
                    StartProgram();
                    Door.ClearBuffers();
                    Door.Dispose();
                }
            }
            catch (Exception e)
            {
                // The path is relative to the current working directory, not exePath, so where the
                // log lands depends on how the door is launched.
                File.AppendAllText("error.log", e.Message + Environment.NewLine);
            }

            
        }

    }
}
