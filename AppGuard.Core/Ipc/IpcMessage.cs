namespace AppGuard.Core.Ipc;

/// <summary>
/// One message a pipe connection; <see cref="Type"/> travels as its number.
/// </summary>
public sealed class IpcMessage
{
    public IpcMessageType Type { get; set; }

    public string? RequestId { get; set; }

    public int SessionId { get; set; }

    public string? ExecutableName { get; set; }

    public string? ExecutablePath { get; set; }

    public string? Password { get; set; }

    public bool Success { get; set; }

    public string? ErrorMessage { get; set; }

    public string? ConfigJson { get; set; }

    public string? AllowListJson { get; set; }
}
