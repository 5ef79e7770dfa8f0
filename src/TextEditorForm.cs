/*
 * The main window: one tab a file, the macros highlighted in the dialect that the arguments pick,
 * the datasource as plain text. File > Save (Ctrl+S) writes the current tab back to its file.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ICSharpCode.TextEditor;
using TextEditor.Highlighting;

namespace TextEditor {
    public class TextEditorForm : Form {
        readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };

        public TextEditorForm(string language, List<string> files, string datasource) {
            Text = "TextEditor";
            Size = new Size(800, 600);
            var fileMenu = new ToolStripMenuItem("&File");
            fileMenu.DropDownItems.Add(new ToolStripMenuItem("&Save", null, (sender, e) => Save()) { ShortcutKeys = Keys.Control | Keys.S });
            var menu = new MenuStrip();
            menu.Items.Add(fileMenu);
            Controls.Add(_tabs);
            Controls.Add(menu);
            MainMenuStrip = menu;
            Open(language, files, datasource);
        }

        /// <summary>
        /// Called on the pipe service's thread; the files open on the form's own thread.
        /// </summary>
        public void OpenSync(string language, List<string> files, string datasource) {
            Invoke((MethodInvoker)(() => Open(language, files, datasource)));
        }

        void Open(string language, List<string> files, string datasource) {
            var syntax = SyntaxSerializer.GetImacrosSyntax(language);
            foreach (var file in files) {
                AddTab(file, new HighlightingStrategyEx(language) { Syntax = syntax });
            }

            if (datasource != null) {
                AddTab(datasource, null);
            }
        }

        void AddTab(string fileName, HighlightingStrategyEx strategy) {
            var editor = new TextEditorControl { Dock = DockStyle.Fill };
            editor.Document.HighlightingStrategy = strategy;
            editor.LoadFile(fileName);
            var page = new TabPage(Path.GetFileName(fileName)) { Tag = fileName };
            page.Controls.Add(editor);
            _tabs.TabPages.Add(page);
            _tabs.SelectedTab = page;
        }

        void Save() {
            var page = _tabs.SelectedTab;
            if (page != null) {
                ((TextEditorControl)page.Controls[0]).SaveFile((string)page.Tag);
            }
        }
    }
}
