/*
 * Supplies the two values that the one-argument Check passes to Ecc.Verify.
 */
namespace Ixnero {
// ===== CHAVE PÚBLICA =====
public static class LicenseKeys
{
    public static readonly System.Numerics.BigInteger Qx = Ecc.H("");
    public static readonly System.Numerics.BigInteger Qy = Ecc.H("");
}
}
