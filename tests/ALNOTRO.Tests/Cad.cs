using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ALNOTRO.Tests
{
    /// <summary>
    /// Runs the host with the plug-in on one UI thread for the whole test run, in a temporary HOME,
    /// and answers the windows the commands open: each handler takes the first window it accepts,
    /// and a window that no handler takes is closed.
    /// </summary>
    public static class Cad
    {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "alnotro-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>Titles of the windows seen during the last call.</summary>
        public static readonly List<string> Seen = new List<string>();
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        /// <summary>Titles of the windows the start opened.</summary>
        public static string[] StartWindows = new string[0];
        static bool started;

        static Cad()
        {
            Directory.CreateDirectory(Path.Combine(Home, ".config"));
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
            var t = new Thread(() => { foreach (var a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        /// <summary>Texts of the licence window's labels after VALIDAR was pressed with no key.</summary>
        public static string[] StartLicenceLabels = new string[0];

        /// <summary>Loads the plug-in once; on the licence window VALIDAR is pressed with no key, then
        /// the window and its message are closed.</summary>
        public static void Start()
        {
            if (started) return;
            started = true;
            OnUi(() => Host.Start(typeof(App).Assembly.Location), f =>
            {
                if (!(f is LicenciaForm)) return false;
                All(f).OfType<Button>().Single(b => b.Text == "VALIDAR LICENCIA / INGRESAR").PerformClick();
                StartLicenceLabels = All(f).OfType<Label>().Select(l => l.Text).ToArray();
                f.BeginInvoke(new Action(f.Close));
                return true;
            });
            StartWindows = Seen.ToArray();
        }

        /// <summary>Types the lines at the command line of a new drawing and returns what it printed.</summary>
        public static string Run(string input, params Func<Form, bool>[] handlers)
        {
            Start();
            var output = new StringWriter();
            Host.Output = output;
            foreach (var line in input.Replace("\r", "").Split('\n')) Host.Input.Add(line);
            Host.Input.Add(null);
            OnUi(() => { Host.Run(); return 0; }, handlers);
            return output.ToString();
        }

        /// <summary>Runs f on the UI thread while the handlers answer the windows that open.</summary>
        public static T OnUi<T>(Func<T> f, params Func<Form, bool>[] handlers)
        {
            var pending = handlers.ToList();
            var done = new ManualResetEventSlim();
            T result = default;
            Exception error = null;
            Seen.Clear();
            work.Add(() =>
            {
                try { result = f(); }
                catch (Exception e) { error = e; }
                finally { done.Set(); }
            });
            var handled = new HashSet<Form>();
            var shown = new Dictionary<Form, DateTime>();
            var deadline = DateTime.Now.AddMinutes(2);
            while (!done.Wait(20))
            {
                if (DateTime.Now > deadline) throw new TimeoutException("The command did not finish; windows seen: " + string.Join(", ", Seen));
                Form[] forms;
                try { forms = Application.OpenForms.Cast<Form>().ToArray(); } catch (InvalidOperationException) { continue; }
                foreach (var form in forms)
                {
                    if (handled.Contains(form) || !form.Visible || !form.IsHandleCreated || form.Name == "PaletteSet") continue;
                    // a window is answered once it has been up for a moment, when its showing and loading are over
                    if (!shown.TryGetValue(form, out var since)) { shown[form] = DateTime.Now; continue; }
                    if (DateTime.Now - since < TimeSpan.FromMilliseconds(200)) continue;
                    handled.Add(form);
                    lock (Seen) Seen.Add(form.Text);
                    var h = pending.FirstOrDefault(p => (bool)form.Invoke(new Func<bool>(() => p(form))));
                    if (h != null) pending.Remove(h);
                    else form.BeginInvoke(new Action(form.Close));
                }
            }
            if (error != null) throw new Exception("On the UI thread: " + error.Message, error);
            return result;
        }

        public static T Find<T>(Control parent, string name) where T : Control =>
            parent.Controls.Find(name, true).OfType<T>().FirstOrDefault();

        /// <summary>All controls of a window, depth first.</summary>
        public static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>The text of a message box (Mono's MessageBoxForm keeps it in a private field).</summary>
        public static string Texto(Form messageBox) =>
            (string)messageBox.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(messageBox);

        /// <summary>Clicks, later, the button whose text is given.</summary>
        public static void Click(Form form, string text)
        {
            var b = All(form).OfType<Button>().First(c => c.Text == text);
            form.BeginInvoke(new Action(b.PerformClick));
        }
    }
}
