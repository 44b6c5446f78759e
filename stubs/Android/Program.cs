// Starts the app on the Android stand-in; one command a line on standard input (see README).
using System;

namespace rfid2net.Droid
{
    static class Program
    {
        static void Main()
        {
            var device = AndroidDevice.Start(Console.Out);
            string command;
            while ((command = Console.ReadLine()) != null && device.Run(command))
            {
            }
            if (command == null)
            {
                device.Run("quit");
            }
        }
    }
}
