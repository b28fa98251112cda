/*
 * Blood type and gender choices. Newtonsoft.Json sends these as numbers, so the member order
 * matters.
 */
namespace EldaNex.Models
{
    public enum BloodType
    {
        A_POS,
        B_POS,
        ZERO_POS,
        AB_POS,
        A_NEG,
        B_NEG,
        ZERO_NEG,
        AB_NEG,
        NO_ANSWER
    }

    public enum Gender
    {
        Male,
        Female,
        Trasgender,
        Other,
        NO_ANSWER
    }
}
