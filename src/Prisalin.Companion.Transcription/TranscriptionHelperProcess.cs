using System.Diagnostics;

namespace Prisalin.Companion.Transcription;

/// <summary>
/// The companion's helper process mode: Program.Main runs it when its first argument is
/// HelperArgument, with the parent's process id and three values from the parent.
/// </summary>
public static class TranscriptionHelperProcess
{
    public const string HelperArgument = "--transcription-helper";

    public static void Run(string pipeName, string userSidHash, string logsDirectory, Process parent, CancellationToken cancellationToken) =>
        throw new NotImplementedException();
}
