/*
 * Shared startup plumbing for command-line tools. It covers argument-error exit codes, config
 * paths, a single-instance guard built on a named mutex, a yes/no prompt, log4net setup, a YAML
 * configuration store and debug scope logging. YamlConfManager keeps the parsed root in static
 * state, so LoadYamlConfiguration must run before any lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using CommandLine;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using YamlDotNet.RepresentationModel;

namespace Dorrevio.Net.Utility
{
    public enum RunMode { ASK, DRY, FORCE }

    public class AppConfig
    {
        public string LogConfigFile { get; set; }
    }

    public static class DorrevioUtil
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DorrevioUtil));
        /// <summary>
        /// Setting this to true makes the lock thread release the mutex and finish. The thread
        /// polls it every 50 ms.
        /// </summary>
        public static bool _mSingletonRelease = false;

        public static void ParseError(IEnumerable<Error> _errs)
        {
            // Exits with 0 only when every error is a help or version request, which includes an
            // empty list. Any other error gives 1.
            Environment.Exit(_errs.All(e => e is HelpRequestedError || e is VersionRequestedError) ? 0 : 1);
        }

        private static string ConfigDir(bool system)
        {
            // When system is true the directory is /etc/cbu. Otherwise it is .config/cbu under the
            // user's profile.
            return system ? "/etc/cbu" : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "cbu");
        }

        public static string GetAppConfig(string appName, bool system)
        {
            return Path.Combine(ConfigDir(system), $"{appName}.yaml");
        }

        public static AppConfig GetLogConfig(string appName, bool system)
        {
            return new AppConfig { LogConfigFile = Path.Combine(ConfigDir(system), $"{appName}.log4net.xml") };
        }

        public static Thread ApplicationLock(string appName)
        {
            // The caller must start this thread. The mutex is acquired and released inside it
            // because mutex ownership belongs to the thread that acquired it.
            return new Thread(() =>
            {
                using (Mutex mutex = new Mutex(false, $"Global\\{appName}"))
                {
                    // With a zero timeout, a name already held by another process ends this
                    // process at once.
                    if (!mutex.WaitOne(0))
                    {
                        log.Fatal($"Another instance of {appName} is already running");
                        Environment.Exit(1);
                    }
                    while (!_mSingletonRelease)
                        Thread.Sleep(50);
                    mutex.ReleaseMutex();
                }
            });
        }

        public static bool confirm(string prompt)
        {
            Console.Write($"{prompt} [y/N] ");
            // End of input gives null, which returns false. An answer of " Yes " trims and
            // lowercases to "yes" and returns true.
            string answer = Console.ReadLine()?.Trim().ToLower();
            return answer == "y" || answer == "yes";
        }
    }

    public static class DorrevioLog
    {
        public static void InitLog(AppConfig acfg)
        {
            // If the file is missing, log4net is left unconfigured and no error is raised.
            if (File.Exists(acfg.LogConfigFile))
                XmlConfigurator.Configure(LogManager.GetRepository(typeof(DorrevioLog).Assembly), new FileInfo(acfg.LogConfigFile));
        }

        public static void InitConsole(log4net.Core.Level level)
        {
            // Messages below the given level are dropped, and output goes to standard error.
            ConsoleAppender appender = new ConsoleAppender
            {
                Target = ConsoleAppender.ConsoleError,
                Threshold = level,
                Layout = new PatternLayout("%-5level %logger - %message%newline")
            };
            appender.ActivateOptions();
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(DorrevioLog).Assembly), appender);
        }
    }

    public static class YamlConfManager
    {
        private static YamlMappingNode _mRoot;

        public static void LoadYamlConfiguration(string path)
        {
            YamlStream yaml = new YamlStream();
            using (StreamReader reader = File.OpenText(path))
                yaml.Load(reader);
            // Only the first YAML document is kept, and its root must be a mapping or the cast
            // throws.
            _mRoot = (YamlMappingNode)yaml.Documents[0].RootNode;
        }

        internal static YamlMappingNode GetSection(string section)
        {
            return (YamlMappingNode)_mRoot[section];
        }

        public static string GetScalarValue(string section, string key)
        {
            return ((YamlScalarNode)GetSection(section)[key]).Value;
        }
    }

    /// <summary>
    /// Logs entry when constructed and exit on Dispose, for use in a using block. The scope name
    /// defaults to the calling member's name.
    /// </summary>
    public class ScopeLog : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ScopeLog));
        private readonly string scope;

        public ScopeLog([CallerMemberName] string scope = "")
        {
            this.scope = scope;
            log.Debug($"Entering {scope}");
        }

        public void Dispose()
        {
            log.Debug($"Leaving {scope}");
        }
    }
}
