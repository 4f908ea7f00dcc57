// Stand-in for the SmartStick (TachoKEY) USB key and its driver, which cannot be had here: only
// what the configurator calls. Its configuration, mode and BLE password are kept in memory, the
// serial and firmware version are constants and the LED colour is only logged; its files are the
// files of the folder named by the environment variable SMARTSTICK_DIR. Without that variable no
// key is plugged in and every call throws NoSmartKeyDetectedException.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Gartenia.Tools.TachoSync.SmartStick
{
    public static class SmartStick
    {
        private const string FactoryPassword = "0000";

        private static readonly Dictionary<ConfigOption, ActivationState> config = new Dictionary<ConfigOption, ActivationState>
        {
            { ConfigOption.Vu90Days, ActivationState.Off },
            { ConfigOption.Ddd90Days, ActivationState.On },
            { ConfigOption.Driver, ActivationState.On },
            { ConfigOption.Ddd28Days, ActivationState.On },
            { ConfigOption.SpeedProfile, ActivationState.Off },
            { ConfigOption.VuDownload, ActivationState.On }
        };
        private static string blePassword = FactoryPassword;
        private static uint? waitTime = 0;
        private const string FirmwareVersion = "1.0.0";
        private static bool isInBootloader;

        public enum ConfigOption
        {
            Vu90Days,
            Ddd90Days,
            Driver,
            Ddd28Days,
            SpeedProfile,
            VuDownload
        }

        public enum ActivationState
        {
            Off,
            On
        }

        /// <summary>
        /// The modes as the configurator shows them; the key stores them as a wait time.
        /// </summary>
        public enum DisplayModes
        {
            AppMode,
            TachoStationMode,
            HybridMode
        }

        public enum HardwareModes
        {
            ConfigMode,
            DebugMode
        }

        public static class DeviceWin32
        {
            public const int WmDevicechange = 0x0219;
            public const int DbtDeviceArrival = 0x8000;
            public const int DbtDeviceRemoveComplete = 0x8004;
        }

        public class NoSmartKeyDetectedException : Exception
        {
            public NoSmartKeyDetectedException() : base("no SmartStick plugged in") { }
        }

        public class InvalidOldPasswordException : Exception
        {
            public InvalidOldPasswordException() : base("a BLE password is already set") { }
        }

        public class CommandNotSupportedException : Exception
        {
        }

        public class CouldNotEnterBootloaderException : Exception
        {
        }

        /// <summary>
        /// The serial followed by the firmware, e.g. "SK000001 FW-1.0.0".
        /// </summary>
        public static Task<string> GetSerialAsync(CancellationToken cancellationToken, ILogger logger)
        {
            Folder();
            return Task.FromResult($"SK000001 FW-{FirmwareVersion}");
        }

        public static Task<Dictionary<ConfigOption, ActivationState>> GetConfigAsync(CancellationToken cancellationToken, ILogger logger)
        {
            Folder();
            return Task.FromResult(new Dictionary<ConfigOption, ActivationState>(config));
        }

        public static Task SaveConfigAsync(CancellationToken cancellationToken, ILogger logger, Dictionary<ConfigOption, ActivationState> options)
        {
            Folder();
            foreach (var option in options)
                config[option.Key] = option.Value;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Milliseconds: 0 for tacho station mode, uint.MaxValue for app mode, else hybrid.
        /// </summary>
        public static Task<uint?> GetWaitTimeAsync(CancellationToken cancellationToken, ILogger logger)
        {
            Folder();
            return Task.FromResult(waitTime);
        }

        public static Task SetModeAsync(CancellationToken cancellationToken, ILogger logger, HardwareModes mode, uint timeout)
        {
            Folder();
            logger?.LogDebug("mode {0}, wait time {1} ms", mode, timeout);
            waitTime = timeout;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Only replaces the factory password; once another one is set it must be reset first.
        /// </summary>
        public static Task SetBlePasswordAsync(CancellationToken cancellationToken, ILogger logger, string password)
        {
            Folder();
            if (blePassword != FactoryPassword)
                throw new InvalidOldPasswordException();

            blePassword = password;
            return Task.CompletedTask;
        }

        public static Task ResetBlePasswordAsync(CancellationToken cancellationToken, ILogger logger)
        {
            Folder();
            blePassword = FactoryPassword;
            return Task.CompletedTask;
        }

        public static Task ClearFilesAsync(CancellationToken cancellationToken, ILogger logger)
        {
            foreach (var file in Directory.GetFiles(Folder()))
                File.Delete(file);
            return Task.CompletedTask;
        }

        public static Task<IEnumerable<SmartStickFile>> GetFilesAsync(CancellationToken cancellationToken, ILogger logger)
        {
            return Task.FromResult<IEnumerable<SmartStickFile>>(Directory.GetFiles(Folder())
                .Select(f => new SmartStickFile { Name = Path.GetFileName(f), Data = File.ReadAllBytes(f) })
                .ToList());
        }

        public static Task DeleteFileAsync(string name, CancellationToken cancellationToken, ILogger logger)
        {
            File.Delete(Path.Combine(Folder(), Path.GetFileName(name)));
            return Task.CompletedTask;
        }

        public static Task SetLedColorAsync(CancellationToken cancellationToken, ILogger logger, Color color)
        {
            Folder();
            logger?.LogDebug("LED {0}", color.Name);
            return Task.CompletedTask;
        }

        public static Task EnterBootloaderAsync(CancellationToken cancellationToken, ILogger logger)
        {
            Folder();
            isInBootloader = true;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Fails unless the key is in its bootloader and the image is not empty.
        /// </summary>
        public static Task<bool> UpdateFirmwareAsync(CancellationToken cancellationToken, ILogger logger, byte[] firmware)
        {
            Folder();
            var updated = isInBootloader && firmware?.Length > 0;
            isInBootloader = false;
            return Task.FromResult(updated);
        }

        public static Task RebuildBleTableAsync(CancellationToken cancellationToken, ILogger logger)
        {
            Folder();
            return Task.CompletedTask;
        }

        /// <summary>
        /// The key's file folder; throws while no key is plugged in.
        /// </summary>
        private static string Folder()
        {
            var folder = Environment.GetEnvironmentVariable("SMARTSTICK_DIR");
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                throw new NoSmartKeyDetectedException();

            return folder;
        }
    }
}
