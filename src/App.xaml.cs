/*
 * Handles application startup from command-line arguments. A `--selftest` or `--replayprobe`
 * argument runs a console check and shuts the application down with that check's exit code,
 * without showing a window. Otherwise `--uitest` and `--uidemo` are collected from all arguments,
 * the main window is created and shown, and, if requested, the window is handed to `UiTestRunner`.
 * Whichever of `--selftest` or `--replayprobe` appears first in the argument order wins.
 */
using System;
using System.Text;
using System.Windows;

namespace MicAudioTest
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Sets UTF-8 without a byte-order mark so the non-ASCII messages written below reach
            // the console intact. Any failure here is ignored so startup continues.
            try { Console.OutputEncoding = new UTF8Encoding(false); } catch { }

            string uiTestArg = null;
            bool uiTest = false;
            bool uiDemo = false;

            if (e != null && e.Args != null)
            {
                for (int i = 0; i < e.Args.Length; i++)
                {
                    if (string.Equals(e.Args[i], "--selftest", StringComparison.OrdinalIgnoreCase))
                    {
                        int exitCode;
                        try
                        {
                            exitCode = SelfTest.Run();
                        }
                        catch (Exception ex)
                        {
                            // The write is wrapped in its own try so a failing console cannot mask
                            // the result, and any exception from the check becomes exit code 1.
                            try { Console.Out.Write("[FAIL] 自检抛出异常：" + ex + Environment.NewLine); } catch { }
                            exitCode = 1;
                        }
                        // Returning right after `Shutdown` skips `base.OnStartup` and window
                        // creation, so these check modes never show UI.
                        Shutdown(exitCode);
                        return;
                    }
                    if (string.Equals(e.Args[i], "--replayprobe", StringComparison.OrdinalIgnoreCase))
                    {
                        int exitCode;
                        try
                        {
                            exitCode = SelfTest.RunReplayProbe();
                        }
                        catch (Exception ex)
                        {
                            try { Console.Out.Write("[FAIL] 回放探针抛出异常：" + ex + Environment.NewLine); } catch { }
                            exitCode = 1;
                        }
                        Shutdown(exitCode);
                        return;
                    }
                    if (string.Equals(e.Args[i], "--uitest", StringComparison.OrdinalIgnoreCase))
                    {
                        uiTest = true;
                        // The next argument counts as the UI-test argument only if it does not
                        // start with `--`. For example, `--uitest foo --uidemo` gives `uiTestArg`
                        // "foo" and `uiDemo` true. The index is not advanced, so "foo" is still
                        // compared against the flags, which it does not match.
                        if (i + 1 < e.Args.Length && !e.Args[i + 1].StartsWith("--"))
                        {
                            uiTestArg = e.Args[i + 1];
                        }
                    }
                    if (string.Equals(e.Args[i], "--uidemo", StringComparison.OrdinalIgnoreCase))
                    {
                        uiDemo = true;
                    }
                }
            }

            base.OnStartup(e);
            var window = new MainWindow();
            MainWindow = window;
            window.Show();
            if (uiTest)
            {
                // Runs after `Show`, so the runner receives a window that is already displayed.
                UiTestRunner.Run(window, uiTestArg, uiDemo);
            }
        }
    }
}
