/*
 * Starts one of three modes from the first argument: the self-test, the server form, or, by
 * default, the login form.
 */
using System;
using System.Windows.Forms;

namespace UzakDestek
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            // A missing second argument becomes null, so the defaults below apply.
            string option = args.Length > 0 ? args[0] : "", value = args.Length > 1 ? args[1] : null;
            if (option == "--selftest") SelfTest.Run(value ?? "selftest");
            else if (option == "--server") Application.Run(new ServerForm(value ?? "http://localhost:8787/"));
            else Application.Run(new LoginForm());
        }
    }
}
