using System.Net;
using System.Net.Sockets;
using System.Text;
using rfid2net.Droid;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace rfid2net.Tests;

/// <summary>
/// The app started on the Android stand-in, with preferences of its own.
/// </summary>
sealed class Phone : IDisposable
{
    public static readonly string PreferencesFile = Path.Combine(Path.GetTempPath(), "rfid2net-tests-preferences.json");
    readonly StringWriter output = new();
    readonly AndroidDevice device;

    public Phone(bool keepPreferences = false)
    {
        // Set before the device starts so that the app's Preferences use this file.
        Environment.SetEnvironmentVariable("PREFERENCES_FILE", PreferencesFile);
        if (!keepPreferences)
        {
            File.Delete(PreferencesFile);
        }
        device = AndroidDevice.Start(output);
    }

    public static App App => (App)Xamarin.Forms.Application.Current;

    // The alerts that the command brought and the screen after it.
    public string Run(string command)
    {
        var printed = output.GetStringBuilder();
        int start;
        lock (output)
        {
            // The offset is taken before the command. If the buffer held 120 characters before and
            // 180 after, the 60 characters from offset 120 are returned.
            start = printed.Length;
        }
        device.Run(command);
        lock (output)
        {
            return printed.ToString(start, printed.Length - start);
        }
    }

    public void Dispose() => device.Run("quit");

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static bool Until(Func<bool> condition, int seconds = 10)
    {
        // The condition is checked before the deadline, so one that already holds returns true at
        // once. Otherwise it is polled every 100 ms until it holds or the time runs out.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); Thread.Sleep(100))
        {
            if (DateTime.UtcNow > end)
            {
                return false;
            }
        }
        return true;
    }
}
