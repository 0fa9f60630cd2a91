/*
 * Keeps one running instance per user by using a named pipe. Run first tries to connect to the
 * pipe. If another instance answers, the joined command-line arguments are written to it and this
 * process skips initialisation; otherwise it starts a background listener and runs the init
 * action. The listener accepts one connection at a time, calls the restore action and applies the
 * received arguments, which can change NLog levels, write a marker or force log archiving. Exit
 * clears the running flag and connects once to wake the listener so its loop ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using NLog;
using SetupTool;
using SetupTool.Helpers;
using Application = System.Windows.Forms.Application;

namespace SetupTool.Helpers
{
    public static class SingleInstanceApplication
    {
        /// <summary>
        /// Combines the assembly's company attribute with the user name, so each user gets a
        /// separate pipe and therefore a separate single instance.
        /// </summary>
        static string PipeName = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyCompanyAttribute>().Company + "SetupTool-" + Environment.UserName;
        static System.Threading.Thread listenThread;
        static bool running;
        static Logger logger = LogManager.GetCurrentClassLogger();
        static Logger callControlLogger = LogManager.GetLogger("callControl");


        /// <summary>Run with a single stance.</summary>
        public static void Run(
            string[] args,
            Action appInitLogic,
            Action appRestoreLogic
            )
        {

            string argsStr = "";

            // Every argument is followed by a space, so "a b" becomes "a b ". Splitting it later
            // yields a trailing empty entry, which matches no option.
            foreach (string arg in args)
            {
                argsStr += arg + " ";
            }

            // When another instance accepts the connection, this process stops here without
            // running either action.
            bool isExisting = TryToActivateExistingInstance(argsStr);

            if (!isExisting)
            {
                running = true;
                // The listener is started before the init action runs, so a second launch can
                // reach this instance during start-up.
                ListenForActivationRequests(appRestoreLogic);
                appInitLogic();
            }
        }
        
        public static void Exit(Action beforExitAction)
        {
            running = false;
            // Connecting with an empty string writes nothing but releases the listener's
            // WaitForConnection. Because running is already false, the listener skips the restore
            // action and its loop ends.
            TryToActivateExistingInstance("");
            callControlLogger.Info("Closing the application");
            try
            {
                // Failures in the exit action are logged so that Application.Exit still runs.
                beforExitAction();
            }
            catch(Exception ex)
            {
                logger.Error(ex);
            }
            Application.Exit();
        }

        static void ListenForActivationRequests(Action appRestoreLogic)
        {
            listenThread = new System.Threading.Thread(() => {
                 StartListeningForActivationRequests(appRestoreLogic);
            });
            // A background thread, so the blocked listener does not keep the process alive after
            // exit.
            listenThread.IsBackground = true;
            listenThread.Start();
        }

        private static void ChangeTraceLevel(NLog.LogLevel logLvl)
        {
            try
            {
                // Holds a comma-separated list of target names whose rules keep their levels. Only
                // the first target of each rule is compared against it.
                string[] excludedRules = SetupTool.Properties.Settings.Default.ExcludedNLogTargets.Split(',');
                foreach (var rule in LogManager.Configuration.LoggingRules)
                {
                    bool setupTraceLevel = true;
                    foreach (string excludedRule in excludedRules)
                    {
                        if (excludedRule.Equals(rule.Targets[0].Name))
                        {
                            setupTraceLevel = false;
                        }
                    }
                    if (setupTraceLevel)
                    {
                        // Trace enables both Trace and Debug, Debug enables only Debug, and any
                        // other level disables both. Levels from Info upward are never touched
                        // here.
                        if (logLvl == LogLevel.Trace)
                        {
                            rule.EnableLoggingForLevel(NLog.LogLevel.Trace);
                            rule.EnableLoggingForLevel(NLog.LogLevel.Debug);
                        }
                        else
                            if (logLvl == LogLevel.Debug)
                        {
                            rule.DisableLoggingForLevel(NLog.LogLevel.Trace);
                            rule.EnableLoggingForLevel(NLog.LogLevel.Debug);
                        }
                        else
                        {
                            rule.DisableLoggingForLevel(NLog.LogLevel.Trace);
                            rule.DisableLoggingForLevel(NLog.LogLevel.Debug);
                        }
                    }
                }
                logger.Info("Setting trace level to {0}", logLvl.ToString());
                LogManager.ReconfigExistingLoggers();
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        private static void HandleMarkerArgument()
        {
            logger.Info("");
            logger.Info("-------------------------------- Trace Marker -------------------------------- ");
            logger.Info("");
        }

        private static void HandleTraceArgument(string arg)
        {
            LogLevel level = LogLevel.Info;
            // Matched case-insensitively, so "T" also selects Trace. Any value other than t or d
            // falls back to Info.
            switch (arg.ToLower())
            {
                case "t": level = LogLevel.Trace; break;
                case "d": level = LogLevel.Debug; break;
                default: level = LogLevel.Info; break;
            }
            ChangeTraceLevel(level);
        }

        private static void HandleArchiveArgument()
        {
            callControlLogger.Info("----> Manual request for archive: This file will be archived");
            var config = LogManager.Configuration;
            var allTargets = LogManager.Configuration.AllTargets.ToList();
            var targets = SetupTool.Properties.Settings.Default.AllowArchiveOnStartupNLogFileTargets.Split(',');
            foreach (var target in allTargets)
            {
                // Only FileTargets named in the setting are marked to archive; other target types
                // are skipped.
                if (targets.Contains(target.Name))
                {
                    var fileTarget = target as NLog.Targets.FileTarget;
                    if (fileTarget != null)
                        fileTarget.ArchiveOldFileOnStartup = true;
                }
            }
            // The same configuration is assigned back so that NLog applies the archive-on-startup
            // flag and starts a new log file.
            LogManager.Configuration = config;
            LogManager.ReconfigExistingLoggers();
            callControlLogger.Info("----> Manual request for archive: New log file created");
        }

        private static void HandleArguments(string[] args)
        {
            int len = args.Length;
            // Every received argument set points NLog's internal log at this file at Debug level,
            // whichever options are present.
            global::NLog.Common.InternalLogger.LogFile = "nlog.debug.log";
            global::NLog.Common.InternalLogger.LogLevel = NLog.LogLevel.Debug;
            for (int i = 0; i < len; i++)
            {
                switch (args[i])
                {
                    case "-trace":
                        // "-trace" reads the next argument as its level only if one exists, and
                        // that value is still checked as an option on the next pass. For example,
                        // "-trace t -marker" sets Trace and then writes a marker.
                        if (i + 1 < len)
                            HandleTraceArgument(args[i + 1]);
                        break;
                    case "-marker":
                        HandleMarkerArgument();
                        break;
                    case "-archive":
                        HandleArchiveArgument();
                        break;
                }
            }
        }

        static void StartListeningForActivationRequests(Action appRestoreLogic)
        {
            while (running)
            {
                // A new server stream is created for each connection, so only one client is served
                // at a time.
                using (NamedPipeServerStream pipeServer = new NamedPipeServerStream(PipeName))
                {
                    pipeServer.WaitForConnection();
                    if (running)
                    {
                        // The restore action runs on this listener thread, before the arguments
                        // are read.
                        appRestoreLogic();
                        StreamString ss = new StreamString(pipeServer);

                        string arguments = ss.ReadString();

                        logger.Info("Read arguments {0}", arguments);
                        

                        string[] argArr = arguments.Split(' ');
                        if (argArr.Length > 0)
                        {
                            HandleArguments(argArr);
                        }
                        
                    }                 
                }
            }
        }

        static bool TryToActivateExistingInstance(string argStr)
        {
            using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", PipeName))
            {
                try
                {
                    // A zero timeout makes the attempt fail at once when no instance is listening.
                    // Any exception counts as no existing instance.
                    pipeClient.Connect(0);
                    
                    // An empty string sends no message at all, not even an empty frame.
                    if (argStr != "")
                    {
                        StreamString ss = new StreamString(pipeClient);
                        ss.WriteString(argStr);
                    }
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }
    }

    //Helper Class - To Write and Read from Pipeline Stream
    public class StreamString
    {
        private Stream ioStream;
        private UnicodeEncoding streamEncoding;

        public StreamString(Stream ioStream)
        {
            this.ioStream = ioStream;
            streamEncoding = new UnicodeEncoding();
        }

        /// <summary>
        /// Reads a two-byte big-endian length and then that many bytes decoded as UTF-16. A length
        /// of zero or less, as at the end of the stream where ReadByte gives -1, returns an empty
        /// string.
        /// </summary>
        public string ReadString()
        {
            int len = 0;
            len = ioStream.ReadByte() * 256;
            len += ioStream.ReadByte();
            if (len > 0)
            {
                var inBuffer = new byte[len];
                ioStream.Read(inBuffer, 0, len);
                return streamEncoding.GetString(inBuffer);
            }
            else  return "";
        }

        public int WriteString(string outString)
        {
            byte[] outBuffer = streamEncoding.GetBytes(outString);
            int len = outBuffer.Length;
            // Frames hold at most 65535 bytes, so longer text is cut to that many bytes.
            if (len > UInt16.MaxValue)
            {
                len = (int)UInt16.MaxValue;
            }
            // High byte first, then low byte. For example, 10 bytes are sent as 0x00 and 0x0A.
            ioStream.WriteByte((byte)(len / 256));
            ioStream.WriteByte((byte)(len & 255));
            ioStream.Write(outBuffer, 0, len);
            ioStream.Flush();
            // Counts the full encoded length plus the two prefix bytes, even when the payload was
            // cut.
            return outBuffer.Length + 2;
        }
    }

    //Helper Class - To Read a text file and write to stream
    public class ReadFileToStream
    {
        private string fn;
        private StreamString ss;

        public ReadFileToStream(StreamString str, string filename)
        {
            fn = filename;
            ss = str;
        }

        public void Start()
        {
            // The whole file is read as text and sent as one framed message, so anything past
            // 65535 encoded bytes is cut.
            string contents = File.ReadAllText(fn);
            ss.WriteString(contents);
        }
    }
}
