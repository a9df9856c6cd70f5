// Stand-in for a Xamarin.Forms platform backend (a renderer and a device), none of which is served
// here. It draws nothing. It runs main-thread work at once, keeps Application.Properties in a file,
// enables every element as a renderer would, sends Appearing and Disappearing as pages show and
// leave, and answers alerts on standard output and standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Headless
{
    public static class HeadlessPlatform
    {
        static readonly object AlertSubscriber = new object();

        /// <summary>
        /// Sets the platform services and registers what Application needs; Application.Properties
        /// is kept in a file in dataFolder.
        /// </summary>
        public static void Init(string dataFolder)
        {
            Device.PlatformServices = new HeadlessPlatformServices(dataFolder);
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResources());
            DependencyService.RegisterSingleton<IDeserializer>(new PropertiesFile(Path.Combine(dataFolder, "Properties.json")));
            MessagingCenter.Unsubscribe<Page, AlertArguments>(AlertSubscriber, Page.AlertSignalName);
            MessagingCenter.Subscribe<Page, AlertArguments>(AlertSubscriber, Page.AlertSignalName, (page, alert) => Alert(alert));
        }

        /// <summary>
        /// Does for the application what a renderer does: every element under it is enabled, and
        /// its main page appears.
        /// </summary>
        public static void LoadApplication(Application app)
        {
            app.DescendantAdded += (sender, e) => Enable(e.Element);
            foreach (Element element in app.Descendants())
                Enable(element);
            app.ModalPushed += (sender, e) =>
            {
                IReadOnlyList<Page> modals = app.NavigationProxy.ModalStack;
                (modals.Count > 1 ? modals[modals.Count - 2] : app.MainPage).SendDisappearing();
                e.Modal.SendAppearing();
            };
            app.ModalPopped += (sender, e) =>
            {
                e.Modal.SendDisappearing();
                TopPage(app).SendAppearing();
            };
            app.MainPage.SendAppearing();
        }

        static void Enable(Element element)
        {
            if (element is VisualElement visual)
                visual.IsPlatformEnabled = true;
            if (element is TabbedPage tabs)
            {
                tabs.PropertyChanging += (sender, e) =>
                {
                    if (e.PropertyName == nameof(TabbedPage.CurrentPage))
                        tabs.CurrentPage?.SendDisappearing();
                };
                tabs.CurrentPageChanged += (sender, e) =>
                {
                    if (IsShown(tabs))
                        tabs.CurrentPage?.SendAppearing();
                };
            }
            if (element is NavigationPage nav)
            {
                nav.Pushed += (sender, e) =>
                {
                    if (!IsShown(nav))
                        return;
                    nav.Navigation.NavigationStack[nav.Navigation.NavigationStack.Count - 2].SendDisappearing();
                    e.Page.SendAppearing();
                };
                nav.Popped += (sender, e) =>
                {
                    e.Page.SendDisappearing();
                    if (IsShown(nav))
                        nav.CurrentPage.SendAppearing();
                };
            }
        }

        /// <summary>The top modal page, or the main page when no modal page is shown.</summary>
        static Page TopPage(Application app)
        {
            IReadOnlyList<Page> modals = app.NavigationProxy.ModalStack;
            return modals.Count > 0 ? modals[modals.Count - 1] : app.MainPage;
        }

        static bool IsShown(Page page)
        {
            switch (page.Parent)
            {
                case Application app:
                    return page == TopPage(app);
                case TabbedPage tabs:
                    return tabs.CurrentPage == page && IsShown(tabs);
                case NavigationPage nav:
                    return nav.CurrentPage == page && IsShown(nav);
                default:
                    return false;
            }
        }

        static void Alert(AlertArguments alert)
        {
            Console.WriteLine("Alert: " + alert.Title);
            if (!string.IsNullOrEmpty(alert.Message))
                Console.WriteLine(alert.Message);
            Console.WriteLine("Answer: " + (alert.Accept == null ? alert.Cancel : alert.Accept + " / " + alert.Cancel));
            string answer = Console.ReadLine();
            alert.SetResult(alert.Accept != null && answer?.Trim() == alert.Accept);
        }

        class HeadlessPlatformServices : IPlatformServices
        {
            static readonly Dictionary<NamedSize, double> NamedSizes = new Dictionary<NamedSize, double>
            {
                { NamedSize.Default, 14 }, { NamedSize.Micro, 10 }, { NamedSize.Small, 12 }, { NamedSize.Medium, 17 },
                { NamedSize.Large, 22 }, { NamedSize.Body, 14 }, { NamedSize.Header, 24 }, { NamedSize.Title, 28 },
                { NamedSize.Subtitle, 20 }, { NamedSize.Caption, 12 }
            };

            readonly string dataFolder;

            public HeadlessPlatformServices(string dataFolder)
            {
                this.dataFolder = dataFolder;
            }

            /// <summary>
            /// Always false in this stub, so Forms never hands work over to another thread; on a
            /// device it is true off the UI thread.
            /// </summary>
            public bool IsInvokeRequired => false;

            public string RuntimePlatform => "Headless";

            public OSAppTheme RequestedTheme => OSAppTheme.Unspecified;

            /// <summary>
            /// Runs the action at once on the calling thread, unlike a device platform, which
            /// queues it to the UI thread. Work posted to the main thread therefore finishes before
            /// the call returns.
            /// </summary>
            public void BeginInvokeOnMainThread(Action action) => action();

            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => NamedSizes[size];

            /// <summary>
            /// Every view measures as zero size in this stub, whereas a device renderer measures
            /// its native control.
            /// </summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(0, 0));

            /// <summary>
            /// The callback runs on a thread-pool thread in this stub, whereas device platforms run
            /// it on the UI thread.
            /// </summary>
            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Task.Run(async () =>
                {
                    do
                        await Task.Delay(interval);
                    while (callback());
                });
            }

            public Ticker CreateTicker() => throw new NotSupportedException();

            public string GetHash(string input) => throw new NotSupportedException();

            /// <summary>
            /// Throws in this stub, whereas device platforms return the input's MD5 hash.
            /// </summary>
            public string GetMD5Hash(string input) => throw new NotSupportedException();

            public Color GetNamedColor(string name) => throw new NotSupportedException();

            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();

            // UriImageSource makes its cache folder when the type is first used; no image is loaded here.
            public IIsolatedStorageFile GetUserStoreForApplication() => new IsolatedStorageFolder(dataFolder);

            public void OpenUriAction(Uri uri) => throw new NotSupportedException();

            public void QuitApplication() => throw new NotSupportedException();
        }

        class IsolatedStorageFolder : IIsolatedStorageFile
        {
            readonly string root;

            public IsolatedStorageFolder(string root)
            {
                this.root = root;
            }

            public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Path.Combine(root, path)));

            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Path.Combine(root, path)));

            public Task<bool> GetFileExistsAsync(string path) => throw new NotSupportedException();

            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => throw new NotSupportedException();

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => throw new NotSupportedException();

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => throw new NotSupportedException();
        }

        class SystemResources : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        class PropertiesFile : IDeserializer
        {
            readonly string path;

            public PropertiesFile(string path)
            {
                this.path = path;
            }

            public Task<IDictionary<string, object>> DeserializePropertiesAsync()
            {
                IDictionary<string, object> properties = File.Exists(path)
                    ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(path))
                    : new Dictionary<string, object>();
                return Task.FromResult(properties);
            }

            public Task SerializePropertiesAsync(IDictionary<string, object> properties)
            {
                lock (this)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, JsonConvert.SerializeObject(properties));
                }
                return Task.CompletedTask;
            }
        }
    }
}
