/*
 * Builds one user's folder layout under local application data, deriving the settings file and the
 * logs, bridge and updates folders from a single root.
 */
namespace Prisalin.Companion.App;

public sealed record CompanionPaths(
    string Root,
    string SettingsPath,
    string LogsDirectory,
    string BridgeDirectory,
    string UpdatesDirectory)
{
    public static CompanionPaths ForCurrentUser()
    {
        // Path.Combine only joins strings, so none of these folders are created here.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Prisalin", "Companion");
        return new CompanionPaths(root, Path.Combine(root, "settings.json"), Path.Combine(root, "logs"), Path.Combine(root, "obs-bridge"), Path.Combine(root, "updates"));
    }
}
