/*
 * Maps each licence permission name to an immutable list of product codes; the only entry maps
 * DeblurPermission to a single code.
 */
using System.Collections.Immutable;

namespace PostProcessingCommon.Utilities;

public static class LicenseUtils
{
    public const string DeblurPermission = "Deblur";

    public static IImmutableDictionary<string, IImmutableList<uint>> WibuProductCodes =
        new Dictionary<string, IImmutableList<uint>>()
        {
            { DeblurPermission, ImmutableList.Create(90001U) }
        }.ToImmutableDictionary();
}
