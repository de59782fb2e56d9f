using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share the data folder, the service and the X display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Binarnik.Tests
{
    // The program as the start command runs it, and its data folder.
    static class Host
    {
        public static readonly string Root = FindRoot();
        /// <summary>
        /// In the temp folder, so installing needs no system folder.
        /// </summary>
        public static readonly string InstallDir = Path.Combine(Path.GetTempPath(), "Binarnik");
        public static readonly string User = Environment.UserName;

        static Host()
        {
            // as stubs/binarnik: sc.exe, icacls.exe and notepad.exe of stubs/bin
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs/bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Binarnik.csproj"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>
        /// Taken from Config.Now, the same clock the program uses, so test data lands on the
        /// program's day.
        /// </summary>
        public static string Today { get { return new Config().Now().ToString("yyyy-MM-dd"); } }

        // Nothing installed, no data.
        public static void Reset()
        {
            // A running service is stopped first; otherwise its process would outlive the deleted
            // records.
            foreach (ServiceController s in ServiceController.GetServices())
                if (s.ServiceName == "Binarnik" && s.Status == ServiceControllerStatus.Running)
                {
                    s.Stop();
                    s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                }
            if (Directory.Exists(ServiceController.Folder))
                foreach (string f in Directory.GetFiles(ServiceController.Folder, "Binarnik*")) File.Delete(f);
            if (Directory.Exists(InstallDir)) Directory.Delete(InstallDir, true);
            if (Directory.Exists(Paths.DataDir)) Directory.Delete(Paths.DataDir, true);
            // Recreated empty so tests can write state files into it directly.
            Directory.CreateDirectory(Paths.DataDir);
        }

        // config.ini that limits the running account, with these rules
        public static void WriteConfig(string rules)
        {
            File.WriteAllText(Paths.Config, "users = " + User + "\n" + rules, Encoding.UTF8);
        }

        public static string Log { get { return File.Exists(Paths.Log) ? File.ReadAllText(Paths.Log) : ""; } }

        // stubs/binarnik ARGS in a terminal (the password is read key by key); each answer is typed
        // at the next password prompt.
        public static int Run(string args, out string output, params string[] answers)
        {
            // script gives the command a pseudo-terminal, which the key-by-key password read
            // needs. -e passes the command's exit code on. args go inside double quotes, so they
            // must not contain any.
            var info = new ProcessStartInfo("script", "-qec \"" + Path.Combine(Root, "stubs/binarnik") + " " + args + "\" /dev/null")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            var text = new StringBuilder();
            using (Process p = Process.Start(info))
            {
                var reader = new Thread(() =>
                {
                    int c;
                    while ((c = p.StandardOutput.Read()) >= 0) lock (text) text.Append((char)c);
                }) { IsBackground = true };
                reader.Start();
                for (int i = 0; i < answers.Length; i++)
                {
                    int prompt = i + 1;
                    // The i-th answer waits until at least i prompt endings have appeared.
                    Assert.True(WaitFor(() => { lock (text) return Regex.Matches(text.ToString(), "(ароль|настроек|программы): ").Count >= prompt; }, 30),
                        "no password prompt: " + text);
                    Thread.Sleep(300);
                    // "\r" acts as Enter in the terminal.
                    p.StandardInput.Write(answers[i] + "\r");
                    p.StandardInput.Flush();
                }
                Assert.True(p.WaitForExit(120000), "still running: " + text);
                reader.Join(5000);
                lock (text) output = text.ToString();
                return p.ExitCode;
            }
        }

        public static void Install()
        {
            string output;
            Assert.Equal(0, Run("install " + User, out output, "secret1", "secret1"));
        }

        public static bool WaitFor(Func<bool> done, int seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(200);
            }
            return true;
        }

        public static object Call(object target, string method, params object[] args)
        {
            // A Type as target calls a static method with no instance. A missing name makes
            // GetMethod return null, and the Invoke then throws NullReferenceException.
            Type type = target as Type ?? target.GetType();
            return type.GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .Invoke(target is Type ? null : target, args);
        }

        public static T Field<T>(object target, string name)
        {
            // Only instance non-public fields declared on the runtime type itself are found.
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        public static void SetField(object target, string name, object value)
        {
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }

        // The agent as RunAgent starts it: its own thread and message loop.
        public static Thread StartAgent(out Agent agent)
        {
            Agent started = agent = new Agent();
            // WinForms needs an STA thread. As a background thread it cannot keep the test run
            // alive.
            var thread = new Thread(started.Run) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Invoke and BeginInvoke on the overlay need its handle.
            Assert.True(WaitFor(() => Field<Overlay>(started, "overlay") != null && Field<Overlay>(started, "overlay").IsHandleCreated, 30));
            return thread;
        }

        // Its thread ends, and with it the ticks (Mono's ExitThread would leave a loop without a
        // main form running).
        public static void Stop(Agent agent, Thread thread)
        {
            // The abort runs on the agent's own thread, queued through its message loop.
            Field<Overlay>(agent, "overlay").BeginInvoke((MethodInvoker)(() => Thread.CurrentThread.Abort()));
            Assert.True(thread.Join(30000), "the agent goes on");
        }

        // A form of its own thread, shown; the event is set when it closes.
        public static ManualResetEvent ShowForm(string title)
        {
            var shown = new ManualResetEvent(false);
            var closed = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                // A fixed on-screen position so the agent sees a normal visible window.
                var form = new Form { Text = title, StartPosition = FormStartPosition.Manual, Location = new System.Drawing.Point(300, 300) };
                form.Shown += delegate { shown.Set(); };
                form.FormClosed += delegate { closed.Set(); };
                Application.Run(form);
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Returns only once the window is shown, so the agent finds it from its first tick.
            Assert.True(shown.WaitOne(30000));
            return closed;
        }

        // The texts of a control and everything in it.
        public static string Texts(Control c)
        {
            // Depth-first, one text per line, so a test can search all of a form's labels at once.
            var sb = new StringBuilder(c.Text).Append('\n');
            foreach (Control child in c.Controls) sb.Append(Texts(child));
            return sb.ToString();
        }
    }
}
