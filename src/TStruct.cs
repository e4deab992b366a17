/*
 * Shared value types: folder and log kinds, command layouts passed to IOleCommandTarget, one
 * database session row, and numbered result codes.
 */
using System;

public enum FolderType
{
    FT_LogFolder,
    FT_SettingsFolder
};

/// <summary>
/// Field order forms the marshalled layout and must match the native struct.
/// </summary>
public struct OLECMD
{
    public uint cmdID;
    public uint cmdf;
}

public struct OLECMDTEXT
{
    public uint cmdtextf;
    public uint cwActual;
    public uint cwBuf;
    public char rgwz;
}

public struct DBSession
{
    public Int16 spid;
    public Int16 ecid;
    public String status;
    public String loginame;
    public String hostname;
    public String blk;
    public String dbname;
    public String cmd;
    public Int32 request_id;		
}

public enum RetCode
{
    RET_SUCCESS = 0,
    RET_ALREADY_RUNNING,
    RET_WRONG_DB_STRING,
    RET_NO_DB_FOUND,
    RET_CANT_CREATE_DIR,
    RET_CANT_COPY_DB,
    RET_CANT_CONNECT,
    RET_GLOBAL_EXCEPTION,
    RET_WRONG_SPID,
    RET_WRONG_SP_WHO,
};

public enum LogEventType
{
    Information,
    Warning,
    SingleError,
    CriticalError,
}
