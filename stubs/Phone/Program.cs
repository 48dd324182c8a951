// Stand-in for the phone itself: the console that starts the app and reads the user's commands.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Phone
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string api = null;
            string storage = null;
            string position = null;
            string photo = null;
            string tile = null;
            List<string> journal = null;
            // What the phone is given again when it brings a tombstoned app back.
            List<string> kept = new List<string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--api":
                        api = args[i + 1];
                        break;
                    case "--storage":
                        storage = args[i + 1];
                        break;
                    case "--position":
                        position = args[i + 1];
                        break;
                    case "--photo":
                        photo = args[i + 1];
                        break;
                    case "--tile":
                        tile = args[i + 1];
                        continue;
                    case "--journal":
                        journal = journal ?? new List<string>();
                        journal.Add(args[i + 1]);
                        continue;
                    case "--answer":
                        // The answer to a message box shown while the app starts (the location
                        // consent of the first launch).
                        System.Windows.MessageBox.Answers.Enqueue(args[i + 1] == "cancel" ? System.Windows.MessageBoxResult.Cancel : System.Windows.MessageBoxResult.OK);
                        continue;
                }
                kept.Add(args[i]);
                kept.Add(args[i + 1]);
            }
            if (api == null || storage == null)
            {
                Console.Error.WriteLine("usage: Phone --api URL --storage DIR [--position LAT,LNG] [--photo FILE] [--answer ok|cancel] [--tile URI]");
                return 2;
            }
            Microsoft.Phone.Tasks.PhotoChooserTask.NextPhotoFile = photo;
            PhoneHost phone;
            try
            {
                phone = PhoneHost.Start(api, storage, position, tile, journal);
            }
            catch (ArgumentException ex)
            {
                Console.Error.WriteLine("the phone can't start the app: " + ex.Message);
                return 2;
            }
            Console.Write(phone.Print());
            string line;
            while (!phone.Exited && (line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                Console.Write(phone.Run(line));
                if (!line.StartsWith("print") && !phone.Exited)
                {
                    Console.Write(phone.Print());
                }
            }
            if (phone.Journal != null)
            {
                Environment.Exit(BringBack(kept, phone.Journal));
            }
            phone.Quit();
            // The app's tracking thread never ends by itself: on a phone the system ends the app.
            Environment.Exit(0);
            return 0;
        }

        /// <summary>
        /// A tombstoned app comes back in a new process, as on the phone: the same phone and
        /// storage, and the app's journal. This process only hands on the user's commands (its own
        /// app is never pumped again).
        /// </summary>
        private static int BringBack(List<string> kept, IList<string> journal)
        {
            ProcessStartInfo psi = new ProcessStartInfo(Environment.ProcessPath) { RedirectStandardInput = true, UseShellExecute = false };
            if (Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet")
            {
                psi.ArgumentList.Add(typeof(Program).Assembly.Location);
            }
            kept.ForEach(psi.ArgumentList.Add);
            foreach (string uri in journal)
            {
                psi.ArgumentList.Add("--journal");
                psi.ArgumentList.Add(uri);
            }
            using (Process p = Process.Start(psi))
            {
                Thread input = new Thread(delegate()
                {
                    try
                    {
                        string line;
                        while ((line = Console.ReadLine()) != null)
                        {
                            p.StandardInput.WriteLine(line);
                        }
                        p.StandardInput.Close();
                    }
                    catch (IOException)
                    {
                    }
                });
                input.IsBackground = true;
                input.Start();
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
