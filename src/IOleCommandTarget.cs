/*
 * Imports the native OLE command-target interface, so QueryStatus and Exec must stay in the native
 * vtable order.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

[ComImport, Guid("B722BCCB-4E68-101B-A2BC-00AA00404770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IOleCommandTarget
{
    /// <summary>
    /// SizeParamIndex 1 takes the prgCmds array length from cCmds.
    /// </summary>
    void QueryStatus(ref Guid pguidCmdGroup, uint cCmds, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)]  OLECMD[] prgCmds, ref OLECMDTEXT CmdText);
    void Exec(ref Guid pguidCmdGroup, uint nCmdId, uint nCmdExecOpt, ref object pvaIn, ref object pvaOut);
}
