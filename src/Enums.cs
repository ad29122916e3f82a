//Severity of a log line; AppState.Verbosity drops the lines above it.
public enum LogSeverity {
    Error,
    Warning,
    Info,
    Verbose
}

//Kind of a device entry.
public enum EntryType {
    Directory,
    File
}

//How the device answered IVersion.
public enum ConnectionMode {
    None,
    Basic,
    Extended
}

//CRC-16 start value of a channel.
public enum ChannelId : ushort {
    All = 0xFFFF
}

//Where a device entry lies: internal memory, the memory card, or the leader.
public enum MediaKind {
    Internal,
    External,
    Leader
}

//What DeviceClient.CheckPermission is asked to allow.
public enum AccessLevel {
    Admin,
    Open,
    Read,
    Write,
    Delete
}

//Type of AppState's entry handler field.
public sealed class FileEntryHandler {
}
