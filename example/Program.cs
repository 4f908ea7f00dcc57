/*
 * Console entry point: sets up a single-line console logger, logs stored-password decryption
 * failures, then builds or loads the settings. It runs the download to completion before the
 * upload, with no cancellation. Exit code is 0 after both runs and 2 when there are too few
 * arguments and no saved configuration.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Gartenia.Tools.TachoSync.Communication;
using Gartenia.Tools.TachoSync.Models;
using Microsoft.Extensions.Logging;

namespace Gartenia.Tools.TachoSync.Example
{
    /// <summary>
    /// Does what the configurator's Start button does: downloads, then uploads, for each account.
    /// With arguments it first saves a configuration holding that one account; without, it uses
    /// the saved one.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            using (var loggerFactory = LoggerFactory.Create(builder => builder.AddSimpleConsole(o => o.SingleLine = true)))
            {
                var logger = loggerFactory.CreateLogger(nameof(Program));
                // Credentials reports the failure through this static event, and the handler here
                // only logs it.
                Credentials.PasswordDecryptionFailed += (o, e) => logger.LogError("stored password cannot be decrypted on this machine");

                Settings settings;
                // Needs username, password and download folder; with one or two arguments the
                // saved configuration is used instead and those arguments are ignored.
                if (args.Length >= 3)
                {
                    // With exactly three arguments the upload Directory is built from null.
                    settings = new Settings
                    {
                        AccountSettings = new List<TachoSyncAccountSettings>
                        {
                            new TachoSyncAccountSettings(new Credentials { Username = args[0], Password = args[1] }, new Directory(args[2]),
                                new List<Directory> { new Directory(args.Length > 3 ? args[3] : null) })
                        }
                    };
                    // Saved before running, so a later run without arguments can load this
                    // account.
                    settings.Save();
                }
                else if ((settings = Settings.Load()) == null)
                {
                    Console.Error.WriteLine("usage: <username> <password> <download folder> [<upload folder>]");
                    return 2;
                }

                // GetResult blocks and rethrows an exception from the download, so Main then ends
                // without the upload.
                new ContainerDownloader(settings, CancellationToken.None, loggerFactory).RunAsync().GetAwaiter().GetResult();
                new ContainerUploader(settings, CancellationToken.None, loggerFactory).RunAsync().GetAwaiter().GetResult();
            }

            return 0;
        }
    }
}
