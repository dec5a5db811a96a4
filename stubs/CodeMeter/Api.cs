// Stand-in for the CodeMeter runtime's .NET API (the licence runtime that WibuPermissionManager asks
// for product codes), which cannot be had on these machines. It holds only the members that
// WibuPermissionManager calls. Like a machine without the runtime or any licence container, it
// always refuses: CmAccess finds no container and returns no handle, so no product code is ever read.

namespace CodeMeter;

public enum CmAccessOption
{
	CM_ACCESS_LOCAL_LAN,
}

public enum CmGetInfoOption
{
	SYSTEM_TIME_CERTIFIED,
}

public enum CmGetBoxContentsOption
{
	BOX_ENTRIES_ALL,
}

/// <summary>
/// The access request handed to <see cref="Api.CmAccess"/>.
/// </summary>
public class CmAccess
{
}

/// <summary>
/// A handle to an opened licence container. None can be opened here, so none is ever created.
/// </summary>
public sealed class HCMSysEntry
{
	private HCMSysEntry()
	{
	}
}

/// <summary>
/// Information about a container, optionally filled by <see cref="Api.CmGetBoxContents"/>.
/// </summary>
public class CmBoxInfo
{
}

/// <summary>
/// A point in time as the licence container counts it.
/// </summary>
public class CmTime
{
	public uint SecondsSince01_01_2000 { get; init; }

	public DateTime GetDateTime() => new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(SecondsSince01_01_2000);
}

/// <summary>
/// The times a container reports, among them the certified system time.
/// </summary>
public class CmBoxTime
{
	public CmTime? SystemTime { get; init; }
}

/// <summary>
/// One licence entry of a container: its product code and expiration time.
/// </summary>
public class CmBoxEntry
{
	public uint ProductCode { get; init; }
	public CmTime? ExpirationTime { get; init; }
}

/// <summary>
/// The calls into the licence runtime. No runtime and no container is present: access is refused,
/// and the calls that need an opened container find none.
/// </summary>
public class Api
{
	/// <summary>
	/// Opens access to a licence container; returns null because no container is found.
	/// </summary>
	public HCMSysEntry? CmAccess(CmAccessOption option, CmAccess access) => null;

	public bool CmSetCertifiedTimeUpdate(HCMSysEntry? entry, string? server) => false;

	public object? CmGetInfo(HCMSysEntry? entry, CmGetInfoOption option) => null;

	public CmBoxEntry[]? CmGetBoxContents(HCMSysEntry? entry, CmGetBoxContentsOption option, uint firmCode, CmBoxInfo? boxInfo) => null;

	public bool CmRelease(HCMSysEntry? entry) => false;
}
