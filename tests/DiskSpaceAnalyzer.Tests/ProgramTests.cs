/*
 * Runs the program's own entry point on the Ui thread and, from a timer, makes one paint handler
 * throw. It then reads and closes the error box the program shows. Finally it checks that the main
 * window is still open and closes it, so the entry point returns.
 */
using Xunit;

namespace DiskSpaceAnalyzer.Tests;

public class ProgramTests
{
    [Fact]
    public void UnexpectedError_OnTheUiThreadShowsTheErrorMessageAndTheProgramGoesOn() => Ui.Run(() =>
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folders.Make());
        string message = "";
        bool stillOpen = false;
        // The entry point blocks in its message loop, so all driving happens in this timer's
        // ticks, one every 200 ms.
        System.Windows.Forms.Timer timer = new() { Interval = 200 };
        int ticks = 0;
        timer.Tick += (_, _) =>
        {
            Form main = Application.OpenForms.OfType<MainForm>().Single();
            Form? box = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
            if (ticks++ == 0)
            {
                // A handler that fails while the window paints, as any handler of the program could.
                PaintEventHandler? fail = null;
                // The handler unhooks itself before throwing, so only the first paint fails.
                fail = (_, _) => { main.Paint -= fail; throw new InvalidOperationException("boom"); };
                main.Paint += fail;
                main.Invalidate();
            }
            else if (box != null)
            {
                message = App.TextOf(box);
                App.Close(box);
            }
            else if (message != "" || ticks > 50)
            {
                // Once the message has been read, or after 50 ticks (about 10 s) without one, the
                // window is checked and closed, which ends the message loop.
                timer.Stop();
                stillOpen = !main.IsDisposed;
                main.Close();
            }
        };
        timer.Start();

        typeof(MainForm).Assembly.EntryPoint!.Invoke(null, null);

        timer.Dispose();
        Assert.Contains(Loc.F("err_unexpected", "boom"), message);
        Assert.True(stillOpen);
    });
}
