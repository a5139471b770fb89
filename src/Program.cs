/*
 * Command-line entry point for the missed-backup watchdog. The parsed options set static fields
 * for the config path, console verbosity and run mode. Main then sets up logging, starts the
 * application lock thread, loads the YAML configuration and hands the run mode to BackupWatchdog.
 * Any exception is logged as fatal with exit code 1, and the finally block sets the lock release
 * flag and waits for the lock thread.
 */
using System;
using System.Linq;
using System.IO;
using log4net;
using System.Threading;
using CommandLine;
using System.Collections.Generic;

using Dorrevio.Net.Utility;

namespace Dorrevio.Service.BackupWatchdog
{
    internal class Options
    {
        [Option('c', "conf", Required = false, HelpText = "Configuration file path (default ~/.config/cbu/watchdog.yaml).")]
        public string ConfigName { get; set; }

        [Option('i', "interactive", Default = false, Required = false, HelpText = "Prompt before running. This is the default.")]
        public bool Interactive { get; set; }

        [Option('n', "dryrun", Default = false, Required = false, HelpText = "Show the events that would be queued, but do not queue them.")]
        public bool DryRun { get; set; }

        [Option('f', "force", Default = false, Required = false, HelpText = "Don't prompt for confirmation")]
        public bool Force { get; set; }

        [Option('v', "verbose", Default = false, Required = false, HelpText = "Verbose output  (print log messages >= INFO to stderr).")]
        public bool Verbose { get; set; }

        [Option('D', "debug", Default = false, Required = false, HelpText = "Debug output (print log messages >= DEBUG to stderr).")]
        public bool Debug { get; set; }
    }


    internal class Program
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Program));
        private static String _mConfigName = null;
        private static Options _mOptions;
        private static bool _mVerbose = false;
        private static bool _mDebug = false;
        /// <summary>
        /// Stays ASK unless ParseOptions picks another mode.
        /// </summary>
        private static RunMode _mMode = RunMode.ASK;

        public static Thread singleton;

        private static void ParseOptions(Options _opts)
        {
            _mOptions = _opts;
            _mConfigName = _opts.ConfigName;

            // The file check only runs when a path was given; a missing file exits with code 1
            // before logging is set up.
            if (!String.IsNullOrEmpty(_mConfigName))
                if (!File.Exists(_mConfigName)) {Console.Error.WriteLine($"No such file exists {_mConfigName}"); Environment.Exit(1);}

            _mVerbose = _opts.Verbose;
            _mDebug = _opts.Debug;

            // At most one of these flags may be set; for example, -n with -f counts 2 and exits
            // with code 1.
            var boolOpts = new [] { _opts.DryRun, _opts.Force, _opts.Interactive };

            if (boolOpts.Count(o => o) > 1) {
                String msg = "Conflicting options. Specify only one of --dryrun, --force, or --interactive. --interactive is the default.";
                Console.Error.WriteLine(msg);
                Environment.Exit(1);
            }

            else if (_opts.DryRun)
                _mMode = RunMode.DRY;

            else if (_opts.Interactive) 
                _mMode = RunMode.ASK;

            else if (_opts.Force)
                _mMode = RunMode.FORCE;

            else
                _mMode = RunMode.ASK;

            // Written with Console.WriteLine because log4net is not set up yet at this point.
            if (_mDebug) Console.WriteLine($"Config Name: {_mConfigName} Verbose: {_mVerbose} Debug: {_mDebug} Mode: {_mMode}");
        }

        private static void ParseError(IEnumerable<CommandLine.Error> _errs)
        {
            DorrevioUtil.ParseError(_errs);
        }

        private static void ParseArguments(string[] _args)
        {
            // ParseOptions runs only when parsing succeeds; otherwise the error list goes to
            // ParseError.
            Parser.Default.ParseArguments<Options> (_args)
                .WithParsed(ParseOptions)
                .WithNotParsed(ParseError);
        }

        static void Main(string[] _args)
        {
            try
            {
                string appName = "watchdog";

                ParseArguments(_args);

                AppConfig acfg = DorrevioUtil.GetLogConfig(appName, false);

                DorrevioLog.InitLog(acfg);
                // Debug wins over verbose: -D gives Debug, -v alone gives Info, and neither gives
                // Warn.
                DorrevioLog.InitConsole(_mDebug ? log4net.Core.Level.Debug : (_mVerbose ? log4net.Core.Level.Info : log4net.Core.Level.Warn));
                singleton = DorrevioUtil.ApplicationLock(appName);
                singleton.Start();

                // An explicit --conf path overrides the default config location for this app name.
                string cfgFile = _mConfigName ?? DorrevioUtil.GetAppConfig(appName, false);
                YamlConfManager.LoadYamlConfiguration(cfgFile);

                // Has to follow the YAML load, since the environment name is read from the loaded
                // appSetting section.
                log4net.GlobalContext.Properties["_Environment"] = YamlConfManager.GetScalarValue("appSetting","ApplicationEnv");

                BackupWatchdog bw = new BackupWatchdog();
                bw.MonitorMissedBackups(_mMode);
            }

            catch (Exception e)
            {
                log.Fatal("Unexpected Error Occurred !!", e);
                Environment.Exit(1);
            }

            finally
            {
                // The flag is set before Join because Join waits for the lock thread to end.
                DorrevioUtil._mSingletonRelease = true;

                // Null when an exception was thrown before the lock thread was created.
                if (singleton != null)
                    singleton.Join();
            }
        }
    }
}
