/*
 * Enumerates the kinds of IPC message; several requests have a matching Result member,
 * AuthRequired has AuthResponse, and Ping has Pong.
 */
namespace AppGuard.Core.Ipc;

public enum IpcMessageType
{
    AuthRequired,
    AuthResponse,
    GrantTemporaryAllow,
    VerifyPassword,
    VerifyPasswordResult,
    GetConfig,
    GetConfigResult,
    SaveConfig,
    SaveConfigResult,
    ConfigUpdated,
    ClearAllowList,
    ClearAllowListResult,
    GetAllowList,
    GetAllowListResult,
    HelperReady,
    Ping,
    Pong
}
