/*
 * Exercises TextEditorForm together with TextEditor.Program, reading and setting Program's private
 * static fields _form, _serviceHost and _proccessSync by reflection, and forwarding arguments
 * through ArgumentPath. Those fields are shared by every test, so parallel runs are switched off
 * for the assembly. Each test gets its own temporary directory holding two macro files and a
 * datasource, which Dispose deletes after clearing _form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;
using ICSharpCode.TextEditor;
using TextEditor.Highlighting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TextEditor.Tests
{
    // The jobs of the window, run as Program runs them: the form, forwarded arguments, edit, save, close.
    public class EditorTests : IDisposable
    {
        /// <summary>
        /// A new random directory for each test instance keeps one test's files apart from
        /// another's.
        /// </summary>
        readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        readonly string _macro, _other, _data;

        public EditorTests()
        {
            _macro = Write("a.iim", "URL GOTO=https://example.com/\nWAIT SECONDS=1\n");
            _other = Write("b.iim", "BACK\n");
            _data = Write("data.csv", "URL,BACK\n");
        }

        public void Dispose()
        {
            // Clearing _form leaves Program with no window, which
            // ForwardedArgumentsAreIgnoredWhileNoFormIsOpen depends on.
            Field("_form").SetValue(null, null);
            Directory.Delete(_dir, true);
        }

        string Write(string name, string text)
        {
            var path = Path.Combine(_dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        static FieldInfo Field(string name)
        {
            return typeof(ArgumentPath).Assembly.GetType("TextEditor.Program").GetField(name, BindingFlags.NonPublic | BindingFlags.Static);
        }

        static TabControl.TabPageCollection Pages(Form form)
        {
            return form.Controls.OfType<TabControl>().Single().TabPages;
        }

        static TextEditorControl Editor(TabPage page)
        {
            return (TextEditorControl)page.Controls[0];
        }

        /// <summary>
        /// Tabs opened without a strategy, such as the datasource, give null; the others give the
        /// syntax's LanguageVersion, which these tests expect to equal the dialect passed in.
        /// </summary>
        static string LanguageOf(TabPage page)
        {
            var strategy = (HighlightingStrategyEx)Editor(page).Document.HighlightingStrategy;
            return strategy == null ? null : strategy.Syntax.LanguageVersion;
        }

        [Fact]
        public void FormOpensEachFileInATabAndTheDatasourceAsPlainText()
        {
            using (var form = new TextEditorForm("chrome", new List<string> { _macro, _other }, _data))
            {
                var pages = Pages(form);
                Assert.Equal(new[] { "a.iim", "b.iim", "data.csv" }, pages.Cast<TabPage>().Select(page => page.Text));
                Assert.Equal(new[] { "chrome", "chrome", null }, pages.Cast<TabPage>().Select(LanguageOf));
                Assert.Equal("BACK\n", Editor(pages[1]).Text);
                // The first word of b.iim's only line, BACK, is marked in the Command style.
                Assert.Equal(Marks.Of("Command"), Marks.Words(Editor(pages[1]).Document, 0)[0].Item2);
                // The datasource has no strategy, so its lines have no words at all.
                Assert.Null(Editor(pages[2]).Document.LineSegmentCollection[0].Words);
            }
        }

        [Theory]
        [InlineData("-CR", "chrome")]
        [InlineData("-FX", "firefox")]
        [InlineData("-chrome", "chrome")]
        [InlineData("-v6", "v6")]
        [InlineData("-unknown", "v7")]
        public void ForwardedArgumentsOpenInTheDialectOfTheFirstSwitch(string dialectSwitch, string language)
        {
            using (var form = new TextEditorForm("v7", new List<string>(), null))
            {
                // Showing the form gives it a window handle before any arguments are forwarded to
                // it.
                form.Show();
                Field("_form").SetValue(null, form);
                // Only the first -datasource= counts, and it does not pick the dialect.
                new ArgumentPath().ArgumentPass(new[] { "-datasource=" + _data, dialectSwitch, "-firefox", _macro, "-datasource=missing.csv" });
                var pages = Pages(form);
                // The datasource tab comes after the macro tab even though its switch came first,
                // because Open adds the datasource last.
                Assert.Equal(new[] { "a.iim", "data.csv" }, pages.Cast<TabPage>().Select(page => page.Text));
                Assert.Equal(new[] { language, null }, pages.Cast<TabPage>().Select(LanguageOf));
            }
        }

        [Fact]
        public void ForwardedArgumentsAreIgnoredWhileNoFormIsOpen()
        {
            // The test passes as long as forwarding with no open window throws nothing.
            new ArgumentPath().ArgumentPass(new[] { "-CR", _macro });
        }

        [Fact]
        public void AnEditRehighlightsTheLinesItTouched()
        {
            using (var form = new TextEditorForm("v7", new List<string> { _macro }, null))
            {
                var editor = Editor(Pages(form)[0]);
                var untouched = editor.Document.LineSegmentCollection[0].Words;
                editor.Select(editor.TextLength, 0);
                editor.SelectedText = "BACK";
                Assert.Same(untouched, editor.Document.LineSegmentCollection[0].Words);
                Assert.Equal(new[] { Tuple.Create("BACK", Marks.Of("Command")) }, Marks.Words(editor.Document, 2));
            }
        }

        [Fact]
        public void CtrlSSavesTheCurrentTab()
        {
            using (var form = new TextEditorForm("v7", new List<string> { _macro, _other }, null))
            {
                form.Show();
                Editor(Pages(form)[1]).AppendText("PAUSE\n");
                // The key message and Ctrl+S go through ProcessCmdKey, the route the menu's
                // shortcut takes, so Save runs on the selected tab, which is b.iim because each
                // new tab is selected as it is added.
                var message = Message.Create(form.Handle, 0x100, (IntPtr)Keys.S, IntPtr.Zero);
                typeof(Form).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { message, Keys.Control | Keys.S });
                Assert.Equal("BACK\nPAUSE\n", File.ReadAllText(_other));
                // The other tab's file keeps the text the constructor wrote.
                Assert.Equal("URL GOTO=https://example.com/\nWAIT SECONDS=1\n", File.ReadAllText(_macro));
            }
        }

        [Fact]
        public void ClosingTheWindowClosesThePipeServiceAndTheMutexAndEndsMain()
        {
            // Main blocks until the window closes, so it runs on its own thread while the test
            // polls Program's fields for up to 20 seconds, waiting for a form with a handle and an
            // open service host.
            var main = new Thread(() => typeof(ArgumentPath).Assembly.EntryPoint.Invoke(null, new object[] { new[] { _macro } }));
            main.Start();
            Form form = null;
            ServiceHost host = null;
            Assert.True(SpinWait.SpinUntil(() => (form = (Form)Field("_form").GetValue(null)) != null && form.IsHandleCreated
                && (host = (ServiceHost)Field("_serviceHost").GetValue(null)) != null && host.State == CommunicationState.Opened, 20000));

            // With no dialect switch, the file opens in v7.
            Assert.Equal(new[] { "v7" }, Pages(form).Cast<TabPage>().Select(LanguageOf));
            var mutex = (Mutex)Field("_proccessSync").GetValue(null);
            // Close runs on the form's own thread; Main must then return within 10 seconds, having
            // closed both the service host and the mutex.
            form.Invoke((MethodInvoker)form.Close);
            Assert.True(main.Join(10000));
            Assert.Equal(CommunicationState.Closed, host.State);
            Assert.True(mutex.SafeWaitHandle.IsClosed);
        }
    }
}
