/*
 * Starts the configurator by attaching NLog to the shared logger factory, then builds and shows
 * the main window. Any exception thrown while the window is built ends in an error dialog and an
 * application shutdown. XAML parse failures whose inner PrivilegeNotHeldException names the write
 * or the read right each get their own message text. Every other failure gets a generic message,
 * and each exception in its inner chain is logged.
 */
using Gartenia.Tools.TachoSync.Configurator.View;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;
using System;
using System.Security.AccessControl;
using System.Windows;
using System.Windows.Markup;

namespace Gartenia.Tools.TachoSync.Configurator
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Shared by the assembly as an internal static; NLog is added to it in
        /// Application_Startup.
        /// </summary>
        internal static ILoggerFactory LoggerFactory { get; } = new LoggerFactory();
        private ILogger logger;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // NLog is attached here, before the first log call below.
            logger = LoggerFactory.AddNLog().CreateLogger<App>();
            logger.LogInformation("Tool starting.");

            try
            {
                // Exceptions thrown while the window and the objects its XAML creates are
                // constructed reach the catch blocks below.
                new MainWindowView().Show();
            }
            catch (XamlParseException ex) when (ex.InnerException is PrivilegeNotHeldException innerEx
                && innerEx.PrivilegeName.Equals(FileSystemRights.Write.ToString()))
            {
                // Chosen when the inner exception's PrivilegeName equals the enum name of
                // FileSystemRights.Write.
                CustomMessageBoxView.Show(Configurator.Properties.Resources.MessageBoxTextConfigIOErrorWrite, Configurator.Properties.Resources.MessageBoxCaptionConfigIOError, MessageBoxButton.OK, MessageBoxImage.Error);
                logger.LogError("could not write to folder of configuration.dat. exiting.");
                Shutdown();
            }
            catch (XamlParseException ex) when (ex.InnerException is PrivilegeNotHeldException innerEx
                && innerEx.PrivilegeName.Equals(FileSystemRights.Read.ToString()))
            {
                // Same test as above, but for the Read right's enum name.
                CustomMessageBoxView.Show(Configurator.Properties.Resources.MessageBoxTextConfigIOErrorRead, Configurator.Properties.Resources.MessageBoxCaptionConfigIOError, MessageBoxButton.OK, MessageBoxImage.Error);
                logger.LogError("could not read configuration.dat. exiting.");
                Shutdown();
            }
            catch (Exception ex)
            {
                CustomMessageBoxView.Show(Configurator.Properties.Resources.MessageBoxTextUnknownError, Configurator.Properties.Resources.MessageBoxCaptionConfigIOError, MessageBoxButton.OK, MessageBoxImage.Error);
                // Walks the InnerException chain and logs each level separately, stopping at the
                // first null.
                Exception current = ex;
                do
                {
                    logger.LogError(current, "Error creating view model.");
                    current = current.InnerException;
                } while (current != null);
                Shutdown();
            }
        }
    }
}
