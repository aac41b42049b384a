/*
 * Records at startup whether the setup program was launched to uninstall, so the main window can
 * read it; the flag is assigned before base.OnStartup raises the Startup event.
 */
using System;
using System.Linq;
using System.Windows;

namespace DatamarkGeneratorSetup
{
    public partial class App
        : Application
    {
        public static bool StartedForUninstall
        {
            get;
            private set;
        }

        protected override void OnStartup(
            StartupEventArgs e
        )
        {
            StartedForUninstall =
                e.Args.Any(
                    delegate(string argument)
                    {
                        // Each argument is compared whole and case-insensitively: /UNINSTALL or
                        // -uninstall sets the flag, /uninstall:now does not, and other arguments
                        // are ignored.
                        return (
                                string.Equals(
                                    argument,
                                    "/uninstall",
                                    StringComparison.OrdinalIgnoreCase
                                )
                            ) || (
                                string.Equals(
                                    argument,
                                    "-uninstall",
                                    StringComparison.OrdinalIgnoreCase
                                )
                            );
                    }
                );

            base.OnStartup(
                e
            );
        }
    }
}
