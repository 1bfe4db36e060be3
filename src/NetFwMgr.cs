/*
 * The Windows Firewall manager coclass (ProgID HNetCfg.FwMgr); new NetFwMgr() creates the COM
 * object, used through INetFwMgr.
 */
using System.Runtime.InteropServices;

namespace WindowsAgent
{
	[ComImport]
    [Guid("304CE942-6E39-40D8-943A-B913C40C9CD4")]
	public class NetFwMgr
	{
	}
}
