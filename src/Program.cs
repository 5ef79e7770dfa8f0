/*
 * Keeps only one editor running by holding a named mutex. A later launch sends its raw arguments
 * over a named pipe to the running copy and exits. The first copy hosts the pipe service on a pool
 * thread, parses its own arguments and runs the editor form. Forwarded arguments reach
 * ArgumentPass through ArgumentPath, are parsed the same way and are handed to the open form.
 */
using System;
using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Channels;

namespace TextEditor {
    internal static class Program {
        static ServiceHost _serviceHost;
        static Mutex _proccessSync;

        static TextEditorForm _form;

        [STAThread]
        static void Main(string[] args) {
            Application.ApplicationExit += Application_ApplicationExit;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            bool createdNew;
            // createdNew is false when another process already owns the mutex, so this launch
            // forwards its arguments instead of opening a window.
            _proccessSync = new Mutex(true, @"Global\iMacrosEdit", out createdNew);
            if (!createdNew) {
                var channelFactory = new ChannelFactory<IArgumentPass>(new NetNamedPipeBinding(), new EndpointAddress("net.pipe://localhost/iMacrosEdit"));

                IArgumentPass proxy = channelFactory.CreateChannel();
                proxy.ArgumentPass(args);
                Environment.Exit(0);
            }

            // Opening the host on a pool thread keeps Main from waiting on it; until Open
            // completes, a second launch finds no pipe endpoint.
            ThreadPool.QueueUserWorkItem((state) => {
                _serviceHost = new ServiceHost(typeof(ArgumentPath), new[] { new Uri ("net.pipe://localhost") });
                // The relative address joined to the base URI gives the same pipe address the
                // forwarding client uses.
                _serviceHost.AddServiceEndpoint(typeof(IArgumentPass), new NetNamedPipeBinding(), "iMacrosEdit");
                _serviceHost.Open();
            });

            List<string> files;
            string language;
            string datasource;
            ParseArguments(args, out language, out files, out datasource);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            _form = new TextEditorForm(language, files, datasource);
            _form.FormClosed += OnMainFormClosed;
            Application.Run(_form);
        }
        static void ParseArguments(IEnumerable<string> commandLineArgs, out string languageVersion, out List<string> files, out string datasource)
        {
            // Arguments starting with "-" are switches; all others are taken as file paths.
            List<string> commands = commandLineArgs.Where(arg => arg.StartsWith("-")).ToList();
            languageVersion = "v7";
            // Only the first -datasource= switch counts, and its value is the text after the
            // prefix, so "-datasource=a.csv" gives "a.csv"; without one, datasource stays null.
            datasource = commands.FirstOrDefault(it => it.StartsWith("-datasource="));
            if (datasource != null)
                datasource = datasource.Substring("-datasource=".Length);
            commands = commands.Where(it => !it.StartsWith("-datasource=")).ToList();
            // Only the first remaining switch picks the dialect: "-CR" becomes "cr" and maps to
            // "chrome", while an unknown switch keeps the default "v7".
            if (commands.Count > 0)
            {
                var languageSwitch = commands[0].TrimStart('-').TrimEnd().ToLower();
                switch (languageSwitch)
                {
                    case "cr":
                        languageVersion = "chrome";
                        break;
                    case "fx":
                        languageVersion = "firefox";
                        break;
                    default:
                        if ((languageSwitch == "chrome") ||
                            (languageSwitch == "firefox") ||
                            (languageSwitch == "v7") ||
                            (languageSwitch == "v6"))
                        {
                            languageVersion = languageSwitch;
                        }
                        break;
                }
            }

            files = commandLineArgs.Where(arg => !arg.StartsWith("-")).ToList();
        }

        /// <summary>
        /// Clearing _form makes ArgumentPass ignore arguments forwarded after the window has
        /// closed.
        /// </summary>
        static void OnMainFormClosed(object sender, FormClosedEventArgs e) {
            _form = null;

            if (_serviceHost != null)
            {
                _serviceHost.Close();
                _serviceHost = null;
            }

            if (_proccessSync != null)
            {
                _proccessSync.Close();
                _proccessSync = null;
            }
        }
        static void Application_ApplicationExit(object sender, EventArgs e) {
            if (_serviceHost != null)
                _serviceHost.Close();

            if (_proccessSync != null)
                _proccessSync.Close();
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
        }

        public static void ArgumentPass(string[] args)
        {
            // A forwarded call can arrive after the form has closed or before it exists; the
            // field is read once, as closing the form clears it on the UI thread.
            var form = _form;
            if (form == null)
                return;

            string language;
            string datasource;
            List<string> files;
            // Forwarded arguments get the same parsing as the command line, including the "v7"
            // default when no dialect switch is given.
            ParseArguments(args, out language, out files, out datasource);

            form.OpenSync(language, files, datasource);
        }
    }

    [ServiceContract]
    public interface IArgumentPass
    {
        [OperationContract]
        void ArgumentPass(string[] args);
    }

    /// <summary>
    /// Holds no state of its own; it only passes the call to the static Program.ArgumentPass.
    /// </summary>
    public class ArgumentPath : IArgumentPass
    {
        public void ArgumentPass(string[] args)
        {
            Program.ArgumentPass(args);
        }
    }

}
