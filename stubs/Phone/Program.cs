// Stand-in for the phone itself: the console that starts the app and reads the user's commands.
using System;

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
                    case "--answer":
                        // The answer to a message box shown while the app starts (the location
                        // consent of the first launch).
                        System.Windows.MessageBox.Answers.Enqueue(args[i + 1] == "cancel" ? System.Windows.MessageBoxResult.Cancel : System.Windows.MessageBoxResult.OK);
                        break;
                }
            }
            if (api == null || storage == null)
            {
                Console.Error.WriteLine("usage: Phone --api URL --storage DIR [--position LAT,LNG] [--photo FILE] [--answer ok|cancel]");
                return 2;
            }
            Microsoft.Phone.Tasks.PhotoChooserTask.NextPhotoFile = photo;
            PhoneHost phone = PhoneHost.Start(api, storage, position);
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
            phone.Quit();
            // The app's tracking thread never ends by itself: on a phone the system ends the app.
            Environment.Exit(0);
            return 0;
        }
    }
}
