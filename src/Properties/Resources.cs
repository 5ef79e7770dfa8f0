/*
 * Gives the text of the resources embedded in the exe.
 */
using System.IO;

namespace TextEditor.Properties {
    internal static class Resources {
        /// <summary>
        /// The syntax definition of the macro language (Properties/MacroSyntax.xml).
        /// </summary>
        internal static string iMacrosSyntax {
            get {
                using (var reader = new StreamReader(typeof(Resources).Assembly.GetManifestResourceStream("MacroSyntax.xml"))) {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
