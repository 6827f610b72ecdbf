// Stand-in for the parts of Mono.Android and the Android support library that 002 calls: the activity,
// its context and assets, intents, the FileProvider, toasts and a few Java types. Each host of
// stubs/Android/Host.cs has its own context; its PDF viewer stand-in opens what StartActivity hands it.
using System;
using System.IO;

namespace Android.App
{
    public class Application
    {
        public static Android.Content.Context Context => Host.Current?.Activity;
    }

    public class Activity : Android.Content.Context
    {
        public Android.Content.Res.AssetManager Assets { get; } = new Android.Content.Res.AssetManager();

        protected virtual void OnCreate(Android.OS.Bundle savedInstanceState) { }

        protected virtual void OnResume() { }

        protected virtual void OnDestroy() { }

        internal void Create() => OnCreate(null);

        internal void Resume() => OnResume();

        internal void Destroy() => OnDestroy();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
    }
}

namespace Android.OS
{
    public class Bundle { }

    public enum BuildVersionCodes { O = 26, P = 28 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// This stub always reports API 28, whereas Android reports the device's actual API
            /// level.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.P;
        }
    }
}

namespace Android.Content
{
    public class Context
    {
        internal readonly Host host = Host.Current;

        /// <summary>
        /// Only "usb" gives a service in this stub; other names that Android maps to system
        /// services give null.
        /// </summary>
        public object GetSystemService(string name) => name == "usb" ? new Android.Hardware.Usb.UsbManager(host) : null;

        /// <summary>
        /// A view intent for a PDF goes to the host's PDF viewer stand-in, when it has one.
        /// </summary>
        public void StartActivity(Intent intent)
        {
            // Any intent other than a PDF view throws in this stub, whereas Android starts
            // whichever installed activity handles the intent.
            if (!host.ViewerInstalled || intent.Action != Intent.ActionView || intent.Type != "application/pdf")
                throw new ActivityNotFoundException();
            host.ViewPdf(intent.Data);
        }
    }

    [Flags]
    public enum ActivityFlags { GrantReadUriPermission = 0x1, NewDocument = 0x80000, NewTask = 0x10000000 }

    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";

        public Intent(string action) { Action = action; }

        public string Action { get; }
        public Android.Net.Uri Data { get; private set; }
        public string Type { get; private set; }

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        /// <summary>
        /// The flags are ignored in this stub; Android stores them on the intent.
        /// </summary>
        public Intent SetFlags(ActivityFlags flags) => this;
    }

    public class ActivityNotFoundException : Exception { }
}

namespace Android.Content.Res
{
    public class AssetManager
    {
        /// <summary>
        /// Reads from the Assets folder beside the program.
        /// </summary>
        public Stream Open(string fileName) => File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Assets", fileName));
    }
}

namespace Android.Net
{
    public class Uri
    {
        internal Uri(string text, string file) { Text = text; File = file; }

        internal string Text { get; }

        /// <summary>
        /// The file that the content provider serves under this URI.
        /// </summary>
        internal string File { get; }

        public override string ToString() => Text;
    }
}

namespace Android.Support.V4.Content
{
    public class FileProvider
    {
        /// <summary>
        /// This stub ignores the context and gives any file a reports path, whereas Android's
        /// FileProvider uses its configured roots and throws for files outside them.
        /// </summary>
        public static Android.Net.Uri GetUriForFile(Android.Content.Context context, string authority, Java.IO.File file) =>
            new Android.Net.Uri("content://" + authority + "/reports/" + file.Name, file.Path);
    }
}

namespace Android.Widget
{
    public enum ToastLength { Short, Long }

    public class Toast
    {
        private readonly Android.Content.Context context;
        private readonly string text;

        private Toast(Android.Content.Context context, string text) { this.context = context; this.text = text; }

        public static Toast MakeText(Android.Content.Context context, string text, ToastLength duration) => new Toast(context, text);

        public void Show() => context.host.Print("Toast: " + text);
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string path) { Path = path; }

        public string Path { get; }
        public string Name => System.IO.Path.GetFileName(Path);

        /// <summary>
        /// This stub changes no permission and only tells whether the file exists; Java sets the
        /// permission.
        /// </summary>
        public bool SetReadable(bool readable) => System.IO.File.Exists(Path);
    }
}

namespace Java.Util
{
    public class UUID
    {
        private readonly Guid value;

        private UUID(Guid value) { this.value = value; }

        public static UUID FromString(string text) => new UUID(Guid.Parse(text));
    }
}

namespace Java.Nio
{
    public class ByteBuffer
    {
        internal byte[] Array { get; private set; }

        public static ByteBuffer Wrap(byte[] array) => new ByteBuffer { Array = array };
    }
}

// Named only in a using of 002.
namespace Android.Views { internal class Namespace { } }
namespace Android.Telephony { internal class Namespace { } }
namespace Android.Support.V4.App { internal class Namespace { } }
namespace Android.Support.V4.Provider { internal class Namespace { } }
