/*
 * Builds the WPF Application and passes it the Editor's window to show and run.
 */
using System;
using System.Windows;

namespace Wizytownik {
    internal static class App {
        /// <summary>
        /// WPF needs an STA thread.
        /// </summary>
        [STAThread]
        private static void Main() {
            var app = new Application();
            var editor = new Editor();
            app.Run(editor.Window);
        }
    }
}
