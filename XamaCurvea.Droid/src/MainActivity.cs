using Android.App;
using Android.OS;
using Curvea.Core.Printing;
using Dorvera.CommunicationLayer;
using PdfSharpCore.Fonts;
using Xamarin.Forms;

namespace XamaCurvea.Droid
{
    [Activity(Label = "XamaCurvea", MainLauncher = true)]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        private App app;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Forms.Init(this, savedInstanceState);
            PlatformSpecificDevice.Device = new AndroidDorveraDevice();
            // PdfSharpCore starts with a resolver of the system's fonts and refuses another one once
            // fonts were used, so the assets' resolver is set only while it is not set yet.
            if (!(GlobalFontSettings.FontResolver is AssetFontResolver))
                GlobalFontSettings.FontResolver = new AssetFontResolver(Assets);
            DependencyService.Register<IReportViewer, AndroidPDFLauncher>();
            app = new App();
            LoadApplication(app);
        }

        protected override void OnResume()
        {
            base.OnResume();
            ((MainPage)app.MainPage).restoreListViewSelections();
        }

        protected override void OnDestroy()
        {
            ((MainPage)app.MainPage).HandleForcedExit();
            base.OnDestroy();
        }
    }
}
