/*
 * Repairs an agent by reinstalling it with an activation key, which comes from the first argument
 * or a console prompt. The key must have at least 100 characters and no quotes or whitespace. The
 * code then shows the installed version, downloads a fresh installer and runs it silently with the
 * key. It waits up to ten minutes for the installer, then shows the version again. Static fields
 * hold the paths, URL and key that Main fills and reuses.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;

namespace NCWindowsAgentRepair
{
    class Program
    {

        /// <summary>
        /// Both environment overrides are optional. The file path is built by plain concatenation,
        /// so an overriding folder must end with a backslash or the file name is glued onto the
        /// folder name.
        /// </summary>
        public static string DownloadLocation = Environment.GetEnvironmentVariable("DownloadLocation") ?? @"C:\ProgramData\Pelvonex\Installer\";
        public static string NCentralAgentLocalFile = DownloadLocation + "WindowsAgentSetup.exe";
        public static string NCentralAgentURL = Environment.GetEnvironmentVariable("NCentralAgentURL") ?? "https://support.pelvonex.example/download/current/winnt/N-central/WindowsAgentSetup.exe";
        public static string NCActivationKey = "";


        static void Main(string[] args)
        {
            LogMessage("--- N-central Agent Repair Utility ---",true);

            if (args.Length == 0)
            {
                // Swaps the console reader for a plain stream reader over raw standard input
                // before prompting, so the long key is read as one line from that stream.
                Console.SetIn(new System.IO.StreamReader(Console.OpenStandardInput(), Console.InputEncoding, false, 1024));
                LogMessage("");
                Console.Write("Please Enter Activation Key (or specify as first command line parameter): ");
                NCActivationKey = Console.ReadLine() ?? "";
            } else
            {
                NCActivationKey = args[0];
                LogMessage("Activation Key: " + NCActivationKey);
            }

            // Each rejection pauses five seconds so the message stays readable before Main
            // returns.
            if (NCActivationKey.Length < 100)
            {
                LogMessage("Activation Key provided seems too short, are you sure its correct? Exiting Installer.");
                System.Threading.Thread.Sleep(5000);
                return;
            }

            // The key is later placed inside the quoted /v argument, where a quote or space would
            // split it into separate installer arguments.
            if (NCActivationKey.Any(c => c == '"' || char.IsWhiteSpace(c)))
            {
                LogMessage("Activation Key contains invalid characters. Exiting Installer.");
                System.Threading.Thread.Sleep(5000);
                return;
            }

            LogMessage("Checking current agent version...");
            DisplayVersionInformation();

            // Deleting any earlier installer first means the run never starts a stale file if the
            // download fails.
            if (System.IO.File.Exists(NCentralAgentLocalFile))
            {
                LogMessage("Found previous installer, deleting...");
                System.IO.File.Delete(NCentralAgentLocalFile);
            }

            if (!System.IO.Directory.Exists(DownloadLocation))
            {
                LogMessage("Creating Installer Directory: " + DownloadLocation,true);
                System.IO.Directory.CreateDirectory(DownloadLocation);
            }

            LogMessage("Downloading N-central Windows Agent...",true);
            // The download is outside the try block, so a network or write failure ends the
            // program with an unhandled exception.
            WebClient wc = new WebClient();
            wc.DownloadFile(NCentralAgentURL, NCentralAgentLocalFile);
            LogMessage("Agent Downloaded to " + NCentralAgentLocalFile);

            try
            {
                Process p = new Process();
                p.StartInfo.FileName = NCentralAgentLocalFile;
                p.StartInfo.Arguments = "/s /v\" /qn AGENTACTIVATIONKEY=" + NCActivationKey + " \"";

                //prepare the exe command
                LogMessage("Executing: " + NCentralAgentLocalFile + " " + p.StartInfo.Arguments);

                LogMessage("Please wait...", true);
                p.Start();

                // Polls every three seconds, writing one dot per check, until the installer exits
                // or ten minutes pass since it started. An installer taking 10 seconds prints
                // about four dots.
                while((DateTime.Now - p.StartTime).TotalMinutes < 10)
                {

                    //bail if we are finished
                    if (p.HasExited)
                    {
                        break;
                    }

                    //inidcate that we are in process
                    Console.Write(".");

                    //wait
                    System.Threading.Thread.Sleep(3000);                    

                }

                // ExitCode is read only after exit, because it throws while the process runs. On
                // timeout the installer is left running.
                if (p.HasExited)
                {
                    LogMessage("Installer finished, exit code: " + p.ExitCode, true);
                }
                else
                {
                    LogMessage("Installer timed out", true);
                }
               
            } catch(Exception e)
            {
                LogMessage("Error running installer: " + e.Message, true);
            }

            LogMessage("Checking new agent version...");
            DisplayVersionInformation();

            System.Threading.Thread.Sleep(5000);

        }

        /// <summary>
        /// Every message gets a local timestamp. The leading line break starts it on a fresh line
        /// after any progress dots.
        /// </summary>
        private static void LogMessage(string Message, bool DisplayInConsole)
        {
            Message = DateTime.Now.ToString() + ": " + Message;
            if (DisplayInConsole)
            {
                Console.Write("\r\n" + Message);
            }
        }

        private static void LogMessage(string Message)
        {
            // Always displays, so every single-argument call reaches the console.
            LogMessage(Message, true);
        }

        private static void DisplayVersionInformation()
        {

            // Prefers the 32-bit Program Files location and falls back to the native one. If
            // neither file exists, it reports "Not present".
            string AgentFilePath = @"C:\Program Files (x86)\N-able Technologies\Windows Agent\bin\agent.exe";            
            if(!System.IO.File.Exists(AgentFilePath))
            {
                AgentFilePath = @"C:\Program Files\N-able Technologies\Windows Agent\bin\agent.exe";
            }

            if (!System.IO.File.Exists(AgentFilePath))
            {
                LogMessage("Agent Version: Not present",true);
            } else
            {
                LogMessage("Agent version: " + FileVersionInfo.GetVersionInfo(AgentFilePath).ProductVersion,true);
            }
            
        }
    }
}
