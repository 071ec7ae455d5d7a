/*
 * Person's gender; Unset is zero, the default for new values.
 */
namespace RalbeTo {
    public enum Gender {
        Unset = 0x00,

        Male = 0x01,
        Female = 0x02
    }
}
