/*
 * Loads a Jasmine spec runner page in a real browser through Selenium, reads its summary text and
 * prints a green pass or a red failure, setting the process exit code to match. Main picks the
 * driver from the first argument and runs the suite once. If a folder is given, it then blocks on
 * a file watcher and reruns the suite after each .js change. The static browser and runner URL are
 * set in Main and shared by the run methods and the Ctrl+C handler.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using OpenQA.Selenium;
using OpenQA.Selenium.Firefox;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.IE;


namespace Lintmus
{
    class Program
    {
        static IWebDriver browser;
        static string jasmineRunnerUrl;

        /// <summary>
        /// Closes the browser on Ctrl+C; the short pause lets the close finish before the process
        /// ends.
        /// </summary>
        static void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            Console.WriteLine("Shutting down...");
            browser.Close();
            System.Threading.Thread.Sleep(750);
        }

        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine("Usage: Lintmus.exe BrowserType Url [PathToWatch]");
                Console.ResetColor();
                Console.WriteLine();
                Console.WriteLine(" BrowserType - either FF IE or CH  (Chrome needs http://code.google.com/p/chromium/downloads/list)");
                Console.WriteLine(" Url - the url of the Jasmine Spec Runner .html page");
                Console.WriteLine(" PathToWatch (optional) - root folder of your source files. ");
                Console.WriteLine("                          Lintmus will monitor this (and all subfolders)");
                Console.WriteLine("                          for changes to .js files and re-run the tests");
                Console.WriteLine("                          automatically.");
                return;
            }

            jasmineRunnerUrl = args[1];
            Console.CancelKeyPress += Console_CancelKeyPress;

            var browserType = args[0].ToLower();
            if (browserType == "ff") {
                browser = new FirefoxDriver();
            } else if (browserType == "ie") {
                browser = new InternetExplorerDriver();
            } else if (browserType == "ch") {
                browser = new ChromeDriver();
            } else {
                Console.WriteLine("Unknown BrowserType - must be FF IE or CH");
                return;
            }

            // The implicit wait makes FindElement keep polling for up to 20 seconds for the
            // summary element before it throws, which covers suites that take time to finish.
            browser.Manage().Timeouts().ImplicitWait = TimeSpan.FromSeconds(20);

            RunTests();

            if (args.Length > 2) {
                var targetPath = args[2];

                FileSystemWatcher watcher = new FileSystemWatcher();
                watcher.Path = targetPath;
                watcher.IncludeSubdirectories = true;
                watcher.Filter = "*.js";

                // WaitForChanged blocks until a .js file under the path changes. The loop has no
                // exit, so in watch mode shutdown comes only through Ctrl+C.
                while (true)
                {
                    WaitForChangedResult change = watcher.WaitForChanged(WatcherChangeTypes.All);
                    RunTests(change);
                }
            }

            browser.Close();
        }

        /// <summary>
        /// Shows the time, the change type and the changed file's name before rerunning.
        /// </summary>
        private static void RunTests(WaitForChangedResult change) {
            Console.Clear();
            Console.WriteLine(DateTime.Now);
            Console.Write(change.ChangeType + " ");
            Console.ForegroundColor = ConsoleColor.White;
            Console.Write(change.Name);
            Console.ResetColor();
            Console.WriteLine();

            RunTests();
        }

        private static void RunTests() {
            string status;
            try {
                browser.Navigate().GoToUrl(jasmineRunnerUrl);

                // Takes the text of the first element with class "description", the Jasmine
                // summary such as "12 specs, 0 failures".
                status = browser.FindElement(By.ClassName("description")).Text;
            } catch (WebDriverException e) {
                // A driver error, including the element not appearing within the implicit wait,
                // becomes the status and is reported as a failure.
                status = e.Message;
            }

            // "0 failures" must come at the start or after a non-digit. So "3 specs, 0 failures"
            // passes, but "10 failures" does not, because the character before the 0 is the digit
            // 1.
            if (Regex.IsMatch(status, @"(^|\D)0 failures"))
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("Tests Passed");
                Console.ResetColor();
                // ExitCode keeps the result of the latest run only, and that value is reported
                // when the process exits.
                Environment.ExitCode = 0;
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(status);
                Console.ResetColor();
                Environment.ExitCode = 1;
            }
        }
    }
}
