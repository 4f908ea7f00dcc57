using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gartenia.Tools.TachoSync.Models;
using Microsoft.Extensions.Logging;
using Xunit;
using Directory = System.IO.Directory;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Gartenia.Tools.TachoSync.Tests
{
    /// <summary>
    /// Each test gets its own working folder (where Settings.DataPath lands) and its own
    /// FileExchange data folder for the service stand-in.
    /// </summary>
    public abstract class ServiceFixture : IDisposable
    {
        private readonly string previousDirectory = Environment.CurrentDirectory;
        /// <summary>
        /// A fixed base keeps container timestamps the same on every run. The arrived counter runs
        /// across all AddCompany calls of one test, so the third container written in a test gets
        /// the base plus 2 seconds, even when it belongs to a later call.
        /// </summary>
        private readonly DateTime arrival = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private int arrived;

        /// <summary>
        /// A random name under the temp folder gives each test instance a folder no other test
        /// shares.
        /// </summary>
        protected string Root { get; } = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        protected string Data => Path.Combine(Root, "data");

        protected LogCollector Log { get; } = new LogCollector();

        protected ServiceFixture()
        {
            Directory.CreateDirectory(Data);
            Environment.CurrentDirectory = Root;
            Environment.SetEnvironmentVariable("FILEEXCHANGE_DATA", Data);
        }

        protected void AddAccount(string username, string password)
        {
            Directory.CreateDirectory(Path.Combine(Data, username));
            // Calling this again for the same user overwrites the password, which is how a test
            // changes credentials in the middle of a run.
            File.WriteAllText(Path.Combine(Data, username, "password"), password + "\n");
        }

        /// <summary>
        /// Containers arrive one second apart in the order given.
        /// </summary>
        protected void AddCompany(string username, string ident, string token, params string[] containers)
        {
            Directory.CreateDirectory(Path.Combine(Data, username, ident));
            // Calling again for an existing company rewrites the token and only adds the new
            // containers, keeping the earlier ones.
            File.WriteAllText(Path.Combine(Data, username, ident, "token"), token);
            foreach (var name in containers)
            {
                var file = Path.Combine(Data, username, ident, name);
                File.WriteAllText(file, name);
                File.SetLastWriteTimeUtc(file, arrival.AddSeconds(arrived++));
            }
        }

        protected string NewFolder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(Root, name)).FullName;
        }

        protected static string[] FilesIn(string folder)
        {
            // The folder prefix and its separator are cut off, and backslashes become slashes, so
            // expectations such as "T1/a.DDD" hold on Windows too.
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(folder.Length + 1).Replace('\\', '/')).OrderBy(f => f).ToArray();
        }

        protected static Settings SettingsFor(string username, string password, string downloadPath, params string[] uploadPaths)
        {
            // An empty downloadPath gives a Directory with an empty path, which the downloader
            // treats as having no download path.
            return new Settings
            {
                AccountSettings = new List<TachoSyncAccountSettings>
                {
                    new TachoSyncAccountSettings(new Credentials { Username = username, Password = password }, new Models.Directory(downloadPath),
                        uploadPaths.Select(p => new Models.Directory(p)).ToList())
                }
            };
        }

        public void Dispose()
        {
            // The working folder is restored first because Windows cannot delete a folder while it
            // is the process's current directory.
            Environment.CurrentDirectory = previousDirectory;
            Environment.SetEnvironmentVariable("FILEEXCHANGE_DATA", null);
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// Keeps every message logged, and lets a test act when a message is logged.
    /// </summary>
    public sealed class LogCollector : ILoggerFactory, ILogger
    {
        public List<string> Messages { get; } = new List<string>();

        public Action<string> OnMessage { get; set; }

        /// <summary>
        /// Every category gets this same instance, so all messages end up in one list.
        /// </summary>
        public ILogger CreateLogger(string categoryName) => this;

        public void AddProvider(ILoggerProvider provider) { }

        public IDisposable BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            var message = formatter(state, exception);
            // Messages are added under a lock because logging can come from several threads. The
            // hook runs outside the lock, so slow work in it, such as AddAccount, does not hold
            // the lock.
            lock (Messages)
                Messages.Add(message);
            OnMessage?.Invoke(message);
        }

        public void Dispose() { }
    }
}
