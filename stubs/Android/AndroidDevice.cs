// Stand-in for Android with Xamarin.Forms' Android platform, the host's part only: a main thread
// running a queue, Forms' platform services, the activity that starts the app and shows its tabs,
// and the screen printed as text. Alerts are printed and answered with their accept button.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace rfid2net.Droid
{
    /// <summary>
    /// The main thread: runs posted work in order, and awaits on it come back to it. It counts the
    /// work queued or running and the async void methods not yet done, so it can tell when the app
    /// has settled.
    /// </summary>
    class Looper : SynchronizationContext
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        int busy;

        public Looper()
        {
            Thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            Thread.Start();
        }

        public Thread Thread { get; }

        public override void Post(SendOrPostCallback callback, object state)
        {
            Interlocked.Increment(ref busy);
            queue.Add(() => callback(state));
        }

        public override SynchronizationContext CreateCopy() => this;

        public override void OperationStarted() => Interlocked.Increment(ref busy);

        public override void OperationCompleted() => Interlocked.Decrement(ref busy);

        public void Invoke(Action action)
        {
            if (Thread.CurrentThread == Thread)
            {
                action();
                return;
            }
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(_ =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        error = ExceptionDispatchInfo.Capture(e);
                    }
                    done.Set();
                }, null);
                done.Wait();
            }
            error?.Throw();
        }

        public void WaitIdle(TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            for (var quiet = 0; quiet < 3 && DateTime.UtcNow < end; quiet = Volatile.Read(ref busy) == 0 ? quiet + 1 : 0)
            {
                Thread.Sleep(20);
            }
        }

        public void Quit() => queue.CompleteAdding();

        void Loop()
        {
            SetSynchronizationContext(this);
            foreach (var work in queue.GetConsumingEnumerable())
            {
                try
                {
                    work();
                }
                catch (Exception e)
                {
                    // An exception from posted work is printed and the loop goes on to the next
                    // item. On Android, an exception left unhandled on the main thread ends the
                    // app.
                    Console.Error.WriteLine("Unhandled exception on the main thread: " + e);
                }
                Interlocked.Decrement(ref busy);
            }
        }
    }

    class PlatformServices : IPlatformServices
    {
        // Default, Micro, Small, Medium, Large, Body, Header, Title, Subtitle, Caption
        static readonly double[] NamedSizes = { 14, 10, 14, 17, 22, 16, 14, 24, 16, 12 };
        readonly Looper looper;

        public PlatformServices(Looper looper)
        {
            this.looper = looper;
        }

        public bool IsInvokeRequired => Thread.CurrentThread != looper.Thread;
        public string RuntimePlatform => Device.Android;
        /// <summary>
        /// The theme is always Light in this stub, whereas Forms on Android reports Dark when the
        /// device's night mode is on.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => looper.Post(_ => action(), null);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        /// <summary>
        /// Each NamedSize gives one fixed size from the table and ignores targetElementType and
        /// useOldSizes, whereas Forms on Android picks its sizes according to both.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => NamedSizes[(int)size];

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => BeginInvokeOnMainThread(() =>
            {
                if (!callback())
                {
                    timer.Dispose();
                }
            }), null, interval, interval);
        }

        /// <summary>
        /// In this stub the ticker, hashing, streams, isolated storage, named colors, opening a
        /// URI, quitting and native measuring all throw NotSupportedException, where Forms on
        /// Android carries them out. A Forms animation, for one, needs the ticker.
        /// </summary>
        public Ticker CreateTicker() => throw new NotSupportedException();
        public string GetHash(string input) => throw new NotSupportedException();
        public string GetMD5Hash(string input) => throw new NotSupportedException();
        public Color GetNamedColor(string name) => throw new NotSupportedException();
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
        public void OpenUriAction(Uri uri) => throw new NotSupportedException();
        public void QuitApplication() => throw new NotSupportedException();
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => throw new NotSupportedException();
    }

    class SystemResourcesProvider : ISystemResourcesProvider
    {
        /// <summary>
        /// This stub gives an empty dictionary, whereas Forms on Android fills the system resources
        /// with the device's text styles, such as the title and body styles. So a lookup of one of
        /// those style keys finds nothing here.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>
    /// The app's activity and screen. Commands: tab NAME, tap BUTTON, type ENTRY TEXT, pick ROW,
    /// wait SECONDS, show, quit. After each one the app settles and the screen is printed.
    /// </summary>
    public class AndroidDevice
    {
        static readonly TimeSpan SettleTimeout = TimeSpan.FromSeconds(30);
        readonly Looper looper = new Looper();
        readonly TextWriter output;
        App app;
        Page shown;

        AndroidDevice(TextWriter output)
        {
            this.output = output;
        }

        Shell Shell => (Shell)app.MainPage;

        public static AndroidDevice Start(TextWriter output)
        {
            var device = new AndroidDevice(output);
            device.looper.Invoke(device.Create);
            device.Run("show");
            return device;
        }

        /// <summary>
        /// Runs one command line; false once the app has ended.
        /// </summary>
        public bool Run(string command)
        {
            var words = command.Trim().Split(new[] { ' ' }, 3);
            var name = words.Length > 1 ? words[1] : "";
            try
            {
                switch (words[0])
                {
                    case "tab":
                        looper.Invoke(() => Shell.CurrentItem.CurrentItem = Shell.CurrentItem.Items.First(tab => tab.Title == name));
                        break;
                    case "tap":
                        looper.Invoke(() => OnScreen<Button>().First(button => button.StyleId == name).SendClicked());
                        break;
                    case "type":
                        looper.Invoke(() => OnScreen<Entry>().First(entry => entry.StyleId == name).Text = words.Length > 2 ? words[2] : "");
                        break;
                    case "pick":
                        looper.Invoke(() =>
                        {
                            var list = OnScreen<ListView>().First();
                            var row = int.Parse(name);
                            ((IListViewController)list).NotifyRowTapped(row, ((ITemplatedItemsView<Cell>)list).TemplatedItems[row]);
                        });
                        break;
                    case "wait":
                        Thread.Sleep(TimeSpan.FromSeconds(double.Parse(name)));
                        break;
                    case "show":
                        break;
                    case "quit":
                        looper.Invoke(() => DependencyService.Get<IScannerService>().StopService());
                        looper.WaitIdle(SettleTimeout);
                        MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
                        looper.Quit();
                        return false;
                    default:
                        Write("unknown command: " + command);
                        return true;
                }
            }
            catch (Exception e)
            {
                Write("error: " + e.Message);
            }
            looper.WaitIdle(SettleTimeout);
            looper.Invoke(PrintScreen);
            return true;
        }

        // As the activity: Forms' platform, then the app, started.
        void Create()
        {
            Device.PlatformServices = new PlatformServices(looper);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, ShowAlert);
            app = new App();
            app.MainPage.IsPlatformEnabled = true;
            app.SendStart();
        }

        void ShowAlert(Page sender, AlertArguments alert)
        {
            // Every alert is printed and answered at once, unlike Android, which shows a dialog
            // and waits for the user's tap. An alert with an accept button gets true. One with
            // only a cancel button is shown with that button and gets false.
            Write($"alert {alert.Title}: {alert.Message} [{alert.Accept ?? alert.Cancel}]");
            alert.SetResult(alert.Accept != null);
        }

        // As the shell renderer, the current tab's page is made from its template when it has none;
        // Forms' shell sends it Appearing.
        void PrintScreen()
        {
            shown = ((IShellContentController)Shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();
            shown.IsPlatformEnabled = true;
            var lines = new List<string> { $"== {Shell.CurrentItem.CurrentItem.Title}: {shown.Title}" };
            foreach (var element in Visible(shown))
            {
                switch (element)
                {
                    case Label label:
                        lines.Add("label " + label.Text);
                        break;
                    case Image image:
                        lines.Add("image " + (image.Source as FileImageSource)?.File);
                        break;
                    case Entry entry:
                        lines.Add($"entry {entry.StyleId}: {entry.Text}");
                        break;
                    case Button button:
                        lines.Add($"button {button.StyleId}: {button.Text}");
                        break;
                    case ListView list:
                        var rows = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
                        for (var i = 0; i < rows.Count; i++)
                        {
                            var row = (TextCell)rows[i];
                            lines.Add($"row {i}: {row.Text} | {row.Detail}");
                        }
                        break;
                }
            }
            Write(string.Join(Environment.NewLine, lines));
        }

        IEnumerable<T> OnScreen<T>() => Visible(shown).OfType<T>();

        // The element and its descendants, less those under a hidden one.
        static IEnumerable<Element> Visible(Element element)
        {
            if (element is VisualElement visual && !visual.IsVisible)
            {
                yield break;
            }
            yield return element;
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                foreach (var descendant in Visible(child))
                {
                    yield return descendant;
                }
            }
        }

        void Write(string text)
        {
            lock (output)
            {
                output.WriteLine(text);
                output.Flush();
            }
        }
    }
}
