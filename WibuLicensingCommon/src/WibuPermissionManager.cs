/*
 * Works out permissions from CodeMeter licence product codes, which are read once in the
 * constructor and then used for checks made under a lock. A permission listed in the mapping is
 * granted if any of its product codes is present, or in every case when the master demo code is
 * present. Any other permission is passed to an inner SimplePermissionManager, which also holds
 * values set by hand. The product-code set never changes after construction, so licence changes
 * only take effect in a new instance.
 */
using SoftwareCommon.Models.Core;
using SoftwareCommon.Services.PermissionManager;
using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace WibuLicensingCommon.Services.PermissionManager;

/// <summary>
/// Checks if a user has a specific permission, given the required Wibu product code.
/// </summary>
[SupportedOSPlatform("windows")]
public class WibuPermissionManager : ModifiableObject, IPermissionManager
{
	private readonly SimplePermissionManager _simpleManager;
	/// <summary>
	/// Maps each permission name to its product codes; holding any one of them is enough.
	/// </summary>
	private readonly IImmutableDictionary<string, IImmutableList<uint>> _permissionToProductCodes;
	private readonly IImmutableSet<uint> _productCodes;

	private const uint VelmeTroHardwareFirmCode = 101768;
	private const uint VelmeTroOldSoftwareFirmCode = 5000066;
	private const uint VelmeTroNewSoftwareFirmCode = 6001396;
	/// <summary>
	/// Box entries are read for each of these firm codes, and the product codes found are merged
	/// into one set.
	/// </summary>
	private static readonly IImmutableList<uint> VelmeTroFirmCodes =
		[
			VelmeTroHardwareFirmCode,
			VelmeTroOldSoftwareFirmCode,
			VelmeTroNewSoftwareFirmCode,
		];

	private const uint CyvonexMasterDemoProductCode = 90000;


	/// <summary>
	/// Creates permissions manager that checks if the user has the specified permissions.
	/// </summary>
	/// <param name="isService">Whether the current user is running the program as a service.</param>
	/// <param name="permissionToProductCodes">Indicates which permission requires which rights.
	/// For example pairs like "Editor" - 3346 can be specified.
	/// </param>
	public WibuPermissionManager(
		bool isService,
		IImmutableDictionary<string, IImmutableList<uint>> permissionToProductCodes)
	{
		_simpleManager = new(isService);
		_simpleManager.SetOwner(this);
		_permissionToProductCodes = permissionToProductCodes;
		// If CodeMeter cannot be reached this set is empty, so every mapped permission is denied
		// unless the inner manager is asked.
		_productCodes = GetProductCodes();
	}

	/// <inheritdoc/>
	public bool IsService => _simpleManager.IsService;

	/// <inheritdoc/>
	public bool HasPermission(string permission)
	{
		lock (ObjectLock)
		{
			if (_permissionToProductCodes.TryGetValue(permission, out var requiredPermissions))
			{
				// "master demo" codemeter code acts like a codemeter version of elevation.
				if (_productCodes.Contains(CyvonexMasterDemoProductCode))
				{
					return true;
				}

				// For example, with "Editor" mapped to [3346, 4000], the check passes if either
				// 3346 or 4000 was found.
				return requiredPermissions.Any(_productCodes.Contains);
			}
			else
			{
				return _simpleManager.HasPermission(permission);
			}
		}
	}

	/// <inheritdoc/>
	public void SetPermission(string permission, bool value)
	{
		// Mapped permissions come only from the licence, so only unmapped names can be set here.
		if (_permissionToProductCodes.ContainsKey(permission))
		{
			throw new InvalidOperationException("Cannot set Wibu permissions manually.");
		}

		_simpleManager.SetPermission(permission, value);
	}

	private static readonly CodeMeter.Api CmApi = new();

	private static IImmutableSet<uint> GetProductCodes()
	{
		CodeMeter.CmAccess cmAccess = new();
		// Opens local and LAN access; a null handle gives an empty set.
		var sysHandle = CmApi.CmAccess(CodeMeter.CmAccessOption.CM_ACCESS_LOCAL_LAN, cmAccess);
		if (sysHandle is null)
		{
			return ImmutableHashSet<uint>.Empty;
		}

		try
		{
			CmApi.CmSetCertifiedTimeUpdate(sysHandle, null);
			// CodeMeter's certified system time is the reference date for expiry, not the local
			// clock.
			var certifiedTime = CmApi.CmGetInfo(sysHandle, CodeMeter.CmGetInfoOption.SYSTEM_TIME_CERTIFIED) as CodeMeter.CmBoxTime;
			var date = certifiedTime!.SystemTime!.GetDateTime();
			var productCodesBuilder = ImmutableHashSet.CreateBuilder<uint>();
			foreach (var firmCode in VelmeTroFirmCodes)
			{
				var entries = CmApi.CmGetBoxContents(sysHandle, CodeMeter.CmGetBoxContentsOption.BOX_ENTRIES_ALL, firmCode, null);
				foreach (var entry in entries!)
				{
					// An entry counts as valid if it has no expiration time, or zero seconds, or
					// an expiry on or after the reference date, so an expiry equal to that date
					// still counts.
					if (entry.ExpirationTime == null || entry.ExpirationTime.SecondsSince01_01_2000 == 0 || entry.ExpirationTime.GetDateTime() >= date)
					{
						Debug.WriteLine($"Valid product code {entry.ProductCode}");
						productCodesBuilder.Add(entry.ProductCode);
					}
					else
					{
						Debug.WriteLine($"Ignored product code {entry.ProductCode} because expiration time has passed");
					}
				}
			}

			return productCodesBuilder.ToImmutable();
		}
		finally
		{
			// Releases the handle even if a query throws.
			CmApi.CmRelease(sysHandle);
		}
	}
}
