/*
 * Kinds of license key; License falls back to Invalid on failure.
 */
namespace RalbeTo.Licensing {
    public enum LicenseKeyType {
        Invalid,
        Demo,
        Full
    }
}
