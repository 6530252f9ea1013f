using System.Diagnostics;
using Avalonia;
using Prisalin.Companion.Transcription;

namespace Prisalin.Companion.App;

sealed class Program
{
    public static SingleInstanceCoordinator InstanceCoordinator { get; } = new();
    public static bool LaunchInBackground { get; private set; }

    [STAThread]
    public static void Main(string[] args)
    {
#if DEBUG
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        Console.InputEncoding = System.Text.Encoding.UTF8;
#endif

        if (args.Length > 0 && args[0] == TranscriptionHelperProcess.HelperArgument)
        {
            using var parent = Process.GetProcessById(int.Parse(args[1]));
            TranscriptionHelperProcess.Run(args[2], args[3], args[4], parent, CancellationToken.None);
            return;
        }

        LaunchInBackground = args.Contains("--background", StringComparer.OrdinalIgnoreCase);
        if (!InstanceCoordinator.TryAcquirePrimary(args, out var health))
        {
            Console.Error.WriteLine($"[SingleInstance] Primary Prisalin instance is unavailable ({health}); exiting.");
            return;
        }
        try
        {
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args.Where(arg => !StringComparer.OrdinalIgnoreCase.Equals(arg, "--background")).ToArray());
        }
        finally
        {
            InstanceCoordinator.Dispose();
        }
    }

    private static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
