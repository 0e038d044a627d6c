/*
 * Runs each UI test against an in-memory server that reads a temporary copy of sample-data.json,
 * with the login user set and every opportunity filter turned on. Tests open a panel through the
 * module registry and then drive it with helpers. The helpers pump the message loop, find the
 * ListView and toolbar items by walking the control tree, pick rows by the text in cell 1, drop
 * data through the protected OnDragDrop method, and answer modal dialogs from a timer. Edits by
 * another user are imitated by rewriting the JSON file. Dispose closes every form and clears the
 * static server and main-form references that all tests share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Config;
using PELDEBEX.Client.Framework;
using PELDEBEX.ServerCluster.Client;
using Newtonsoft.Json.Linq;
using PELDEBEX.Server.Stub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PELDEBEX.Tests
{
    /// <summary>Each test: a fresh server on a copy of the sample data, Alice signed in, settings in a folder of its own.</summary>
    public abstract class Ui : IDisposable
    {
        /// <summary>
        /// Id puts n in the last twelve hex digits, so Alice ends in 000000000001 and Carol in
        /// 000000000003.
        /// </summary>
        public static readonly Guid Alice = Id(1), Bob = Id(2), Carol = Id(3);
        protected readonly string DataFile = Path.GetTempFileName();
        protected readonly InMemoryServer Server;
        private readonly List<Form> m_forms = new List<Form>();

        static Ui()
        {
            // The static constructor runs once for the whole run, so every test writes its saved
            // settings, such as the filter, under one new temporary folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "peldebex-tests-" + Guid.NewGuid()));
        }

        protected Ui()
        {
            // The copy must overwrite because GetTempFileName has already created an empty file at
            // DataFile.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-data.json"), DataFile, true);
            Server = new InMemoryServer(DataFile);
            // This is a static that panels reach the server through; Dispose sets it back to null.
            ServerProvider.Server = Server;
            Client.Global.Global.LoginUserId = SignIn.LogIn(Server, null);
            SetFilter(true, true, true, true, true, true);
            ClientPrompt.Prompt.LogItemsConfirmDelete = 1;
        }

        public static Guid Id(int n) { return new Guid("00000000-0000-0000-0000-" + n.ToString("x12")); }

        protected static void SetFilter(bool assigned, bool created, bool shared, bool salesAssigned, bool salesCreated, bool salesShared)
        {
            var filter = OpportunityFilter.InstanceOf();
            filter.OpportunityAssignedToMe = assigned;
            filter.OpportunityCreatedByMe = created;
            filter.OpportunitySharedWithMe = shared;
            filter.SalesAssignedToMe = salesAssigned;
            filter.SalesCreatedByMe = salesCreated;
            filter.SalesSharedWithMe = salesShared;
            filter.SaveConfig();
        }

        /// <summary>The panel as the main window makes it, shown in a window.</summary>
        protected T Show<T>() where T : Control
        {
            // The cast throws if the registered module for T creates some other type.
            var panel = (T)ModuleInfoCollection.InstanceOf().ForType(typeof(T)).CreateModule(true);
            var form = new Form { Width = 1100, Height = 500 };
            panel.Dock = DockStyle.Fill;
            form.Controls.Add(panel);
            m_forms.Add(form);
            form.Show();
            // Pumping here lets the panel load its rows before the test reads them.
            Pump();
            return panel;
        }

        /// <summary>Changes the server's data file, as another user would, and waits until the panels have taken it.</summary>
        protected void EditData(Action<JObject> change, Func<bool> taken)
        {
            var json = JObject.Parse(File.ReadAllText(DataFile));
            change(json);
            File.WriteAllText(DataFile, json.ToString());
            PumpUntil(taken);
        }

        /// <summary>Marks the opportunity removed in the data file and waits, without pumping (the list keeps its row), until the server has read it.</summary>
        protected void RemoveInData(string name)
        {
            using (var read = new System.Threading.ManualResetEventSlim())
            {
                EventHandler<ServerMessageEventArgs> handler = (s, e) => read.Set();
                Server.MessageReceived += handler;
                // The check always returns true, so PumpUntil does not pump and the list keeps its
                // old row; the wait is instead on MessageReceived.
                EditData(json => Opportunity(json, name)["IsRemoved"] = true, () => true);
                // Set may be called from the server's thread, so a wait handle is used here
                // instead of the message loop; the test fails if the server hasn't read the file
                // within ten seconds.
                Assert.True(read.Wait(10000));
                Server.MessageReceived -= handler;
            }
        }

        protected static JObject Opportunity(JObject json, string name)
        {
            // Single throws when no opportunity, or more than one, has that name.
            return json["Opportunities"].Cast<JObject>().Single(x => (string)x["Name"] == name);
        }

        protected static void PumpUntil(Func<bool> done)
        {
            // Each Pump takes about 100 ms, so this waits roughly ten seconds at most before the
            // assertion below fails.
            for (int i = 0; i < 100 && !done(); i++)
                Pump();
            Assert.True(done());
        }

        /// <summary>Drops the data on the row, as the mouse would.</summary>
        protected static void DropOn(Control panel, string name, IDataObject data)
        {
            var item = List(panel).Items.Cast<ListViewItem>().Single(x => x.SubItems[1].Text == name);
            // DragEventArgs carries screen coordinates, so a point 5 by 3 pixels inside the row is
            // converted from list coordinates.
            var point = List(panel).PointToScreen(new System.Drawing.Point(item.Bounds.Left + 5, item.Bounds.Top + 3));
            Call(List(panel), "OnDragDrop", new DragEventArgs(data, 0, point.X, point.Y, DragDropEffects.All, DragDropEffects.Link));
        }

        protected static DataObject Data(Type type, object value)
        {
            var data = new DataObject();
            data.SetData(type, value);
            return data;
        }

        protected static object Call(object target, string method, params object[] args)
        {
            // When several overloads have the same name and argument count, the first one found is
            // called.
            return target.GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public).First(x => x.Name == method && x.GetParameters().Length == args.Length).Invoke(target, args);
        }

        protected static void Pump()
        {
            for (int i = 0; i < 5; i++)
            {
                Application.DoEvents();
                // The sleep gives timers and server threads time to post their work before the
                // next DoEvents.
                System.Threading.Thread.Sleep(20);
            }
        }

        protected static ListView List(Control panel)
        {
            return All(panel).OfType<ListView>().First();
        }

        protected static IEnumerable<Control> All(Control control)
        {
            // This is depth-first: each child comes before its own descendants, so First finds the
            // outermost match.
            return control.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        }

        /// <summary>The rows as shown: the cells of each row, from the given column on.</summary>
        protected static List<string[]> Rows(Control panel)
        {
            // Each array is indexed by column, so Names takes index 1, the same cell that Select
            // and DropOn match on.
            return List(panel).Items.Cast<ListViewItem>().Select(x => x.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()).ToList();
        }

        protected static List<string> Names(Control panel)
        {
            return Rows(panel).Select(x => x[1]).ToList();
        }

        protected static void Select(Control panel, params string[] names)
        {
            foreach (ListViewItem item in List(panel).Items)
                item.Selected = names.Contains(item.SubItems[1].Text);
            var first = List(panel).Items.Cast<ListViewItem>().FirstOrDefault(x => x.Selected);
            if (first != null)
                first.Focused = true;
        }

        protected static ToolStripItem Button(Control panel, string text)
        {
            return All(panel).OfType<ToolStrip>().SelectMany(x => x.Items.Cast<ToolStripItem>()).First(x => x.Text == text);
        }

        /// <summary>Answers the next modal window: what it said is returned by the action's result.</summary>
        protected static string Answer(Action action, Action<Form> answer)
        {
            string seen = null;
            // A Windows Forms timer ticks on the UI thread, and a modal dialog opened by action
            // runs its own loop that keeps the timer ticking.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal);
                if (dialog == null)
                    return;
                // Stopping on the first dialog means only one dialog is answered; seen stays null
                // if none opened.
                timer.Stop();
                // For example, a dialog titled Delete with controls Yes and No gives
                // "Delete|Yes|No".
                seen = dialog.Text + "|" + string.Join("|", All(dialog).Select(x => x.Text));
                answer(dialog);
            };
            timer.Start();
            action();
            timer.Stop();
            return seen;
        }

        protected static Action<Form> Reply(DialogResult result)
        {
            // Setting DialogResult on a modal form closes it and returns that result to
            // ShowDialog.
            return dialog => dialog.DialogResult = result;
        }

        public void Dispose()
        {
            m_forms.ForEach(x => x.Dispose());
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                form.Dispose();
            ServerProvider.Server = null;
            Client.Global.Global.FrmMain = null;
            File.Delete(DataFile);
        }
    }
}
