// Stand-in for the Android host: starts the app's launcher activity on a UI thread, attaches the
// simulated nanoTymp (stubs/NanoTymp) on USB, on Bluetooth or not at all, and in place of the phone's
// screen prints the page's visible views after each command that it reads, one a line:
// tap NAME, pick NAME INDEX, type NAME TEXT, date NAME yyyy-MM-dd, probe ear, probe cavity ML,
// wait SECONDS, resume, show, quit.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using Android.App;
using NanoTymp;
using OxyPlot.Series;
using OxyPlot.Xamarin.Forms;
using Xamarin.Forms;

/// <summary>
/// The UI thread: runs posted work in order, with itself as the SynchronizationContext.
/// </summary>
public class UiThread : SynchronizationContext
{
    private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
    private readonly Thread thread;

    public UiThread(Action start)
    {
        thread = new Thread(() =>
        {
            SetSynchronizationContext(this);
            start();
            foreach (var work in queue.GetConsumingEnumerable())
            {
                // An exception in posted work is only printed and the loop goes on, whereas an
                // uncaught exception on Android's main thread ends the app.
                try { work(); }
                catch (Exception e) { Console.Error.WriteLine("Unhandled exception on the UI thread: " + e); }
            }
        }) { IsBackground = true, Name = "UI" };
        thread.Start();
    }

    public bool IsCurrent => Thread.CurrentThread == thread;

    public override void Post(SendOrPostCallback d, object state)
    {
        try { queue.Add(() => d(state)); } catch (InvalidOperationException) { }
    }

    public override void Send(SendOrPostCallback d, object state)
    {
        if (IsCurrent)
        {
            d(state);
            return;
        }
        Exception error = null;
        using (var done = new ManualResetEventSlim())
        {
            queue.Add(() =>
            {
                try { d(state); }
                catch (Exception e) { error = e; }
                finally { done.Set(); }
            });
            done.Wait();
        }
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    public override SynchronizationContext CreateCopy() => this;

    public void Stop()
    {
        queue.CompleteAdding();
        thread.Join();
    }
}

public class Host
{
    private static readonly AsyncLocal<Host> current = new AsyncLocal<Host>();

    /// <summary>
    /// The host of the calling thread: its UI thread and every thread started from there.
    /// </summary>
    public static Host Current => current.Value;

    public Tymp Tymp { get; }
    public bool OverBluetooth { get; }
    public UiThread Ui { get; }
    public Activity Activity { get; private set; }
    public bool ViewerInstalled { get; set; } = true;
    public List<string> Log { get; } = new List<string>();
    public List<string> OpenedPdfs { get; } = new List<string>();

    private Host(string transport)
    {
        // The app's personal folder always exists on Android.
        Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create);
        OverBluetooth = transport == "bluetooth";
        Tymp = transport == "none" ? null : new Tymp();
        var launcher = typeof(Host).Assembly.GetTypes().Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
        Ui = new UiThread(() =>
        {
            current.Value = this;
            Activity = (Activity)Activator.CreateInstance(launcher);
        });
        Ui.Send(_ =>
        {
            Activity.Create();
            Activity.Resume();
        }, null);
    }

    /// <summary>
    /// Starts the app with the nanoTymp on "usb" (the default), on "bluetooth", or "none".
    /// </summary>
    public static Host Start(string transport) => new Host(transport);

    public static void Main(string[] args)
    {
        var host = Start(args.Length > 0 ? args[0] : "usb");
        Console.WriteLine(host.Screen());
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            Console.WriteLine(host.Command(line));
        host.Quit();
    }

    public void Quit()
    {
        Ui.Send(_ => Activity.Destroy(), null);
        Ui.Stop();
    }

    public void Print(string text)
    {
        lock (Log) Log.Add(text);
        Console.WriteLine(text);
    }

    internal void ViewPdf(Android.Net.Uri uri)
    {
        lock (OpenedPdfs) OpenedPdfs.Add(uri.File);
        Print("PDF viewer opens " + uri + " (" + uri.File + ")");
    }

    private Page Page => ((Xamarin.Forms.Platform.Android.FormsAppCompatActivity)Activity).Application.MainPage;

    /// <summary>
    /// Runs one command as a user would and returns the screen after it.
    /// </summary>
    public string Command(string line)
    {
        var words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (words.FirstOrDefault())
            {
                case null:
                case "show":
                    break;
                case "wait":
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], CultureInfo.InvariantCulture)));
                    break;
                case "resume":
                    Ui.Send(_ => Activity.Resume(), null);
                    break;
                case "probe":
                    if (words[1] == "ear") Tymp.ProbeInEar();
                    else Tymp.ProbeInCavity(double.Parse(words[2], CultureInfo.InvariantCulture));
                    break;
                default:
                    Ui.Send(_ => Act(words), null);
                    break;
            }
        }
        catch (Exception e)
        {
            Print("error: " + e.Message);
        }
        return Screen();
    }

    private void Act(string[] words)
    {
        var view = Page.FindByName<Element>(words[1]) ?? throw new ArgumentException("no view named " + words[1]);
        switch (words[0])
        {
            case "tap":
                if (view is ImageButton imageButton) imageButton.SendClicked();
                else ((Button)view).SendClicked();
                break;
            case "pick":
                var list = (ListView)view;
                list.SelectedItem = list.ItemsSource.Cast<object>().ElementAt(int.Parse(words[2]));
                break;
            case "type":
                ((InputView)view).Text = words.Length > 2 ? words[2] : "";
                break;
            case "date":
                ((DatePicker)view).Date = DateTime.ParseExact(words[2], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                break;
            default:
                throw new ArgumentException("unknown command " + words[0]);
        }
    }

    /// <summary>
    /// The page's visible views, each with its x:Name where it has one.
    /// </summary>
    public string Screen()
    {
        var text = new StringBuilder();
        Ui.Send(_ =>
        {
            var names = Page.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(f => typeof(Element).IsAssignableFrom(f.FieldType) && f.GetValue(Page) != null)
                .ToDictionary(f => (Element)f.GetValue(Page), f => f.Name);
            Describe(((ContentPage)Page).Content, "", names, text);
        }, null);
        return text.ToString();
    }

    private static void Describe(View view, string indent, Dictionary<Element, string> names, StringBuilder text)
    {
        if (!view.IsVisible) return;
        names.TryGetValue(view, out var name);
        string shown = null;
        switch (view)
        {
            case XamaCurvea.BetterTabContainer tabs:
                shown = "selected tab " + tabs.SelectedTabButton?.Text;
                break;
            case Label label:
                shown = "\"" + label.Text + "\"";
                break;
            case Button button:
                shown = "[" + button.Text + "]";
                break;
            case InputView input:
                shown = "\"" + input.Text + "\"";
                break;
            case DatePicker picker:
                shown = picker.Date.ToString("yyyy-MM-dd");
                break;
            case ListView list:
                shown = string.Join(", ", list.ItemsSource.Cast<object>().Select(item =>
                {
                    var cell = (TextCell)list.ItemTemplate.CreateContent();
                    cell.BindingContext = item;
                    return (item == list.SelectedItem ? "*" : "") + cell.Text;
                }));
                break;
            case PlotView plot:
                shown = plot.Model == null ? "" : plot.Model.Title + ": " + string.Join(", ",
                    plot.Model.Series.OfType<LineSeries>().Select(s => (s.Title ?? "curve") + " (" + s.Points.Count + " points)"));
                break;
        }
        if (shown != null || name != null)
            text.AppendLine(indent + view.GetType().Name + (name == null ? "" : " " + name) + (shown == null ? "" : ": " + shown));
        var children = view is Layout<View> layout ? layout.Children : Enumerable.Empty<View>();
        foreach (var child in children)
            Describe(child, indent + "  ", names, text);
    }
}
