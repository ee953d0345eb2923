/*
 * Appends debug lines, each stamped with the local time, to one file per local day under the
 * plugin's Logs folder, and writes only when created enabled; ClearLogFile deletes whatever that
 * flag says. The path is rebuilt on each call, so after midnight lines go to a new file and
 * ClearLogFile removes only the current day's.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.LiqPay
{
    /// <summary>
    /// Debug log of the plugin: a file a day, named by its date, under the plugin's folder
    /// </summary>
    public class ZENDATRALogger
    {
        /// <summary>
        /// Static, so every instance shares one lock and appends and deletes in this process don't
        /// overlap.
        /// </summary>
        private static readonly object _fileLock = new object();
        private readonly bool _enabled;

        public ZENDATRALogger(bool enabled)
        {
            _enabled = enabled;
        }

        public string GetLogFilePath()
        {
            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            return fileProvider.MapPath($"~/Plugins/{PluginLog.SystemName}/Logs/{DateTime.Now:yyyy-MM-dd}.log");
        }

        public Task LogMessageAsync(string message)
        {
            if (!_enabled)
                return Task.CompletedTask;

            var path = GetLogFilePath();
            lock (_fileLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }

            return Task.CompletedTask;
        }

        public void ClearLogFile()
        {
            var path = GetLogFilePath();
            lock (_fileLock)
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
        }
    }
}
