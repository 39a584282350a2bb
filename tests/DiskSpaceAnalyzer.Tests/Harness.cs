using System.Reflection;
using Xunit;

// The forms share one display and the settings file, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DiskSpaceAnalyzer.Tests;

/// <summary>
/// MainForm as the program builds it, reached through its private members, with settings kept in a
/// folder of the test's own.
/// </summary>
internal sealed class App : IDisposable
{
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

    public MainForm Form { get; }

    public App(bool freshSettings = true)
    {
        if (freshSettings)
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folders.Make());
        Form = new MainForm();
        Form.Show();
    }

    public static string SettingsFile =>
        Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "DiskSpaceAnalyzerClone", "settings.json");

    public T Get<T>(string field) => (T)typeof(MainForm).GetField(field, Members)!.GetValue(Form)!;

    public object? Call(string method, params object?[] args)
    {
        try { return typeof(MainForm).GetMethod(method, Members)!.Invoke(Form, args); }
        catch (TargetInvocationException ex) { throw ex.InnerException!; }
    }

    public void Scan(string path) => Wait((Task)Call("StartScanAsync", path)!);

    public void Key(Keys key) => Call("MainForm_KeyDown", Form, new KeyEventArgs(key));

    public ScanNode Current => Get<ScanNode>("_current");

    public List<string> Rows(string items) => Get<List<ScanNode>>(items).Select(n => n.Name).ToList();

    public RadioButton Category(string key) =>
        Get<FlowLayoutPanel>("_catPanel").Controls.OfType<RadioButton>().Single(r => (string)r.Tag == key);

    public string Status => Get<ToolStripStatusLabel>("_lblStatus").Text;

    public void Select(ListView list, int index)
    {
        list.SelectedIndices.Clear();
        list.SelectedIndices.Add(index);
    }

    public static void Wait(Task task)
    {
        Wait(() => task.IsCompleted);
        task.GetAwaiter().GetResult();
    }

    /// <summary>Runs the form's messages until <paramref name="done"/> holds.</summary>
    public static void Wait(Func<bool> done)
    {
        while (!done())
        {
            Application.DoEvents();
            Thread.Sleep(5);
        }
    }

    /// <summary>Runs <paramref name="open"/> and answers each modal dialog that it shows; returns the dialogs' text.</summary>
    public static string Answer(Action open, Action<Form> answer)
    {
        string text = "";
        Form? answered = null;
        System.Windows.Forms.Timer timer = new() { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            Form? dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
            if (dialog == null || dialog == answered) return;
            answered = dialog;
            text += TextOf(dialog);
            answer(dialog);
        };
        timer.Start();
        open();
        timer.Dispose();
        return text;
    }

    public static void Close(Form dialog) => dialog.DialogResult = DialogResult.Cancel;

    // A message box keeps its text in a field of Mono's own; other dialogs show it in their controls.
    public static string TextOf(Control c) =>
        c.Text + "\n" + c.GetType().GetField("msgbox_text", Members)?.GetValue(c)
        + "\n" + string.Join("\n", c.Controls.Cast<Control>().Select(TextOf));

    public void Dispose() => Form.Dispose();
}

/// <summary>
/// The one thread that runs the forms. Mono's Windows Forms sends every awaited continuation to the
/// thread that first made its synchronization context, so all form work stays on this thread.
/// </summary>
internal static class Ui
{
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = new();

    static Ui()
    {
        Thread thread = new(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (Action action in Work.GetConsumingEnumerable()) action();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Run(Action body)
    {
        System.Runtime.ExceptionServices.ExceptionDispatchInfo? error = null;
        using ManualResetEventSlim done = new();
        Work.Add(() =>
        {
            try { body(); }
            catch (Exception ex) { error = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex); }
            done.Set();
        });
        done.Wait();
        error?.Throw();
    }
}

internal static class Folders
{
    private static readonly string Base = Path.Combine(Path.GetTempPath(), "dsa-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));

    /// <summary>A new folder holding the given files (path relative to it, and size in bytes).</summary>
    public static string Make(params (string Path, int Size)[] files)
    {
        string root = Path.Combine(Base, Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(root);
        foreach ((string rel, int size) in files)
        {
            string full = Path.Combine(root, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllBytes(full, new byte[size]);
        }
        return root;
    }

    /// <summary>The files that most tests scan: three folders, one nested, and a file at the top.</summary>
    public static string Sample() => Make(
        ("music/rock/a.mp3", 3000), ("music/b.flac", 2000), ("video/x.mp4", 9000),
        ("video/y.MKV", 5000), ("docs/r.pdf", 500), ("noext", 2));

    /// <summary>Takes every right away from a folder, so it cannot be listed.</summary>
    public static void Lock(string path) =>
        System.Diagnostics.Process.Start("chmod", $"000 \"{path}\"")!.WaitForExit();
}

/// <summary>Keeps every report, on the thread that makes it.</summary>
internal sealed class Recorder<T>(List<T> values) : IProgress<T>
{
    public void Report(T value) => values.Add(value);
}
