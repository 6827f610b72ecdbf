/*
 * Opens a PDF file in an external viewer through a FileProvider content URI, showing a short toast
 * if no viewer can take it.
 */
using System;
using Curvea.Core.Printing;
using Java.IO;
using Android.Content;
using Android.Support.V4.Content;
using Android.Telephony;
using Android.Net;
using Android.Support.V4.App;
using Android.App;
using Android.Support.V4.Provider;
using Android.Widget;

namespace XamaCurvea.Droid
{
    class AndroidPDFLauncher : IReportViewer
    {
        public void openPDF(string filePath)
        {
            File file = new File(filePath);
            file.SetReadable(true);
            var context = Xamarin.Forms.Forms.Context;
            // The content URI comes from the FileProvider registered under this authority string.
            var uri = FileProvider.GetUriForFile(context, "com.quarevel.provider", file);

            
            Intent intent = new Intent(Intent.ActionView);
            intent.SetDataAndType(uri, "application/pdf");
            // GrantReadUriPermission lets the receiving viewer read the content URI.
            intent.SetFlags(ActivityFlags.NewDocument | ActivityFlags.NewTask | ActivityFlags.GrantReadUriPermission);
           
            try
            {
                context.StartActivity(intent);
            }
            catch (Exception)
            {
                Toast.MakeText(context, "No Application Available to View PDF", ToastLength.Short).Show();
            }
        }
    }
}
