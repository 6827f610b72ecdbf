// Stand-in for Xamarin.Forms' Android platform: Forms.Init, FormsAppCompatActivity and the platform
// services that Xamarin.Forms.Core needs, run on the host's UI thread (stubs/Android/Host.cs).
// Nothing is rendered; the host prints the page in place of the screen.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static Android.Content.Context Context { get; private set; }

        public static void Init(Android.Content.Context activity, Android.OS.Bundle bundle)
        {
            Context = activity;
            Device.PlatformServices = new PlatformServices(Host.Current.Ui);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
        }
    }

    internal class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    internal class PlatformServices : IPlatformServices
    {
        private readonly UiThread ui;

        public PlatformServices(UiThread ui) { this.ui = ui; }

        public bool IsInvokeRequired => !ui.IsCurrent;
        public string RuntimePlatform => Device.Android;
        /// <summary>
        /// The theme is fixed at Light in this stub instead of following the system setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => ui.Post(_ => action(), null);

        public async void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            var again = true;
            while (again)
            {
                await Task.Delay(interval);
                ui.Send(_ => again = callback(), null);
            }
        }

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size == NamedSize.Default ? 14 : 10 + 2 * (int)size;
        public Color GetNamedColor(string name) => Color.Default;
        /// <summary>
        /// Every view measures as zero size in this stub, whereas Android measures the native view.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(Size.Zero);
        public void QuitApplication() { }

        /// <summary>
        /// These services throw in this stub, although Android's platform provides tickers, hashes,
        /// streams, isolated storage and URI opening.
        /// </summary>
        public Ticker CreateTicker() => throw new NotSupportedException();
        public string GetHash(string input) => throw new NotSupportedException();
        public string GetMD5Hash(string input) => throw new NotSupportedException();
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
        public void OpenUriAction(Uri uri) => throw new NotSupportedException();
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        internal Application Application { get; private set; }

        public void LoadApplication(Application application) => Application = application;
    }
}
