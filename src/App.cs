/*
 * Starts the program: it parses arguments, rejects any key outside a fixed set of four, and then
 * either prints the assembly version or sets up Serilog and runs a generic host. The host gets the
 * resolved configuration path as a singleton and runs BridgeWorker as a hosted service. The exit
 * code is 0 on success or cancellation, and 1 on bad arguments or an exception from the host.
 */
using System.Reflection;
using Strings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Opc.Ua;
using Opc.Ua.Configuration;
using Serilog;
using Serilog.Events;
namespace App
{
    /// <summary>
    /// Its base receives the null logger factory, so anything logged through this factory is
    /// discarded.
    /// </summary>
    internal sealed class LoggingTelemetryContext : TelemetryContextBase
    {
        public LoggingTelemetryContext() : base(Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance)
        {
        }
    }

    internal class Program
    {
        private static async Task<int> Main(string[] args)
        {
            IReadOnlyDictionary<string, string> options;
            try
            {
                // A parse failure is reported on stderr and ends the program with exit code 1
                // before any logger exists.
                options = ArgumentParser.ParseArgs(args);
            }
            catch (ArgumentException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }

            var baseDir = AppContext.BaseDirectory;
            // The comparer ignores case, so keys that differ only in letter case are accepted. The
            // first unknown key stops the program with exit code 1.
            var acceptedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                StringTable.GetText307(),
                StringTable.GetText118(),
                StringTable.GetText308(),
                StringTable.GetText309()
            };
            var unsupportedKey = options.Keys.FirstOrDefault(key => !acceptedKeys.Contains(key));
            if (unsupportedKey != null)
            {
                Console.Error.WriteLine(StringTable.GetText310() + unsupportedKey + StringTable.GetText3());
                return 1;
            }

            if (options.ContainsKey(StringTable.GetText307()))
            {
                // A fixed text is used when the attribute is absent. Splitting at the first '+'
                // drops build metadata, so 1.2.3+abc prints 1.2.3.
                var installedVersion = typeof(Program).Assembly
                    .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                    ?.InformationalVersion ?? StringTable.GetText311();
                Console.WriteLine(installedVersion.Split('+', 2)[0]);
                return 0;
            }

            var configPath = ResolvePath(options, baseDir);
            // This runs after the configuration path has been made absolute, so later relative
            // paths resolve against the executable's folder rather than the launch folder.
            Directory.SetCurrentDirectory(baseDir);

            var logLevel = LogEventLevel.Information;
            // A missing or blank value keeps Information. Text that Enum.TryParse cannot match,
            // ignoring case, exits with 1.
            if (options.TryGetValue(StringTable.GetText308(), out var logLevelArg)
                && !string.IsNullOrWhiteSpace(logLevelArg)
                && !Enum.TryParse(logLevelArg, true, out logLevel))
            {
                Console.Error.WriteLine(StringTable.GetText312() + logLevelArg + StringTable.GetText3());
                return 1;
            }

            var loggerConfig = new LoggerConfiguration()
                .MinimumLevel.Is(logLevel)
                .WriteTo.Console(outputTemplate: StringTable.GetText313());

            string? fileLogDirectory = null;
            if (options.TryGetValue(StringTable.GetText309(), out var logFileArg)
                && !string.IsNullOrWhiteSpace(logFileArg))
            {
                // A relative directory is resolved against baseDir and created if needed. The sink
                // starts a new file daily and keeps 31 files. It caps each file at 1 GiB, and
                // because it does not roll on size, writing stops once a file reaches the cap
                // until the next day.
                fileLogDirectory = Path.GetFullPath(logFileArg, baseDir);
                Directory.CreateDirectory(fileLogDirectory);
                loggerConfig = loggerConfig.WriteTo.File(
                    path: Path.Combine(fileLogDirectory, StringTable.GetText314()),
                    outputTemplate: StringTable.GetText315(),
                    fileSizeLimitBytes: 1024 * 1024 * 1024,
                    rollOnFileSizeLimit: false,
                    retainedFileCountLimit: 31,
                    rollingInterval: RollingInterval.Day);
            }

            Log.Logger = loggerConfig.CreateLogger();
            if (fileLogDirectory != null)
            {
                Log2.LogInformation(StringTable.GetText316() + fileLogDirectory);
            }

            try
            {
                var builder = Host.CreateApplicationBuilder(args);

                // Keep the normal host but log through Serilog alone.
                builder.Logging.ClearProviders();
                builder.Services.AddSingleton(new ChannelName(configPath));
                builder.Services.AddHostedService<BridgeWorker>();
                // If a background service fails, the whole host stops instead of the process
                // staying alive.
                builder.Services.Configure<HostOptions>(options
                    => options.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.StopHost);
                // This has no effect unless the process runs as a Windows service.
                builder.Services.AddWindowsService(options => options.ServiceName = StringTable.GetText318());

                await builder.Build().RunAsync();
                return 0;
            }
            catch (OperationCanceledException)
            {
                // Normal Ctrl+C shutdown.
                return 0;
            }
            catch (Exception ex)
            {
                Log2.LogError(StringTable.GetText317() + ex.Message);
                return 1;
            }
            finally
            {
                // This runs on every exit from the try block, so buffered events are written
                // before the process ends.
                Log.CloseAndFlush();
            }
        }

        /// <summary>
        /// Uses the value for the configuration key if present, otherwise a built-in default. A
        /// relative path is made absolute against baseDir, and a rooted path is returned unchanged.
        /// </summary>
        internal static string ResolvePath(IReadOnlyDictionary<string, string> argsParsed, string baseDir)
        {
            var configPath = argsParsed.TryGetValue(StringTable.GetText118(), out var configArg) ? configArg : null;
            configPath ??= StringTable.GetText119();
            if (!Path.IsPathRooted(configPath))
            {
                return Path.GetFullPath(configPath, baseDir);
            }

            return configPath;
        }
    }
}
