using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Test helper: runs the tests' window code on one UI thread that pumps messages, as the program's
/// own thread does (the overlay form of configurator.global belongs to the thread that first uses it).
/// </summary>
internal static class Ui
{
    private static Form host;

    static Ui()
    {
        // The thread touches no static of this class: it would wait for this initialiser to end.
        Display.StartGdiPlusFirst();
        var ready = new ManualResetEvent(false);
        Form created = null;
        Exception failure = null;
        var thread = new Thread(() =>
        {
            try
            {
                created = new Form();
                IntPtr handle = created.Handle;
            }
            catch (Exception e)
            {
                failure = e;
            }
            ready.Set();
            if (failure == null)
            {
                Application.Run();
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        ready.WaitOne();
        if (failure != null)
        {
            throw new InvalidOperationException("The UI thread could not start", failure);
        }
        host = created;
    }

    public static void Run(Action action)
    {
        Exception error = null;
        host.Invoke((MethodInvoker)(() =>
        {
            try { action(); } catch (Exception e) { error = e; }
        }));
        if (error != null)
        {
            throw new Exception(error.Message, error);
        }
    }

    /// <summary>
    /// The form, with the access key's tier set by the test, shown so that it loads; the device's
    /// properties are the stand-in's defaults and those given.
    /// </summary>
    public static MainForm ShownForm(params (int id, object value)[] properties)
    {
        HPD.Common.SetTierForTest(HPD.Common.Tier.Tier2);
        var form = new MainForm();
        foreach (var (id, value) in properties)
        {
            configurator.global.ActiveProfileValue.Properties[id] = value;
        }
        form.Show();
        Pump(50);
        return form;
    }

    public static void Pump(int milliseconds)
    {
        DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
        while (DateTime.Now < end)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    public static T Field<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
    }

    /// <summary>
    /// Clicks the form's command; a dialog that it opens is answered by <paramref name="answer"/>.
    /// </summary>
    public static void Click<TDialog>(MainForm form, string command, Action<TDialog> answer) where TDialog : Form
    {
        var timer = new System.Windows.Forms.Timer { Interval = 300 };
        timer.Tick += (s, e) =>
        {
            TDialog dialog = Application.OpenForms.OfType<TDialog>().FirstOrDefault();
            if (dialog != null)
            {
                timer.Stop();
                answer(dialog);
            }
        };
        timer.Start();
        Click(form, command);
        timer.Stop();
    }

    public static void Click(Control parent, string command)
    {
        foreach (Control control in parent.Controls)
        {
            if (control is Button button && button.Text == command)
            {
                button.PerformClick();
                return;
            }
            Click(control, command);
        }
    }
}

/// <summary>
/// Test helper: libgdiplus opens and closes a display connection when it starts, and Xvfb now and
/// then refuses a connection made right after another one closes; Windows Forms keeps such a refusal
/// for the life of the process. So GDI+ is started first, and its connection has closed before Windows
/// Forms connects.
/// </summary>
internal static class Display
{
    public static void StartGdiPlusFirst()
    {
        new System.Drawing.Bitmap(1, 1).Dispose();
        Thread.Sleep(200);
    }
}
