namespace AppGuard.Core.Ipc;

public static class IpcConstants
{
    /// <summary>
    /// The service's pipe, which every session's helper calls.
    /// </summary>
    public static string GetServicePipeName() => "AppGuard.Service";

    /// <summary>
    /// The pipe on which the helper of one session hears the service's prompts.
    /// </summary>
    public static string GetHelperPipeName(int sessionId) => $"AppGuard.SessionHelper.{sessionId}";
}
