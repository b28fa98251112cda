/*
 * Owner-only profile, tied to its account by UserId and fetched by ApiServices with the caller's
 * token, unlike the public profile. Every field is free text, height and weight included, so no
 * unit or number format is enforced here.
 */
namespace EldaNex.Models
{
    /// <summary>
    /// The information only the signed-in owner may read.
    /// </summary>
    public class PrivateLorsaniaUser
    {
        public string Id { get; set; }
        public string UserId { get; set; }
        public string EvteRex { get; set; }
        public string PrivateInsurance { get; set; }
        public string ContactName { get; set; }
        public string GPAddressFirstLine { get; set; }
        public string GPAddressSecondLine { get; set; }
        public string PostCode { get; set; }
        public string UserAddressFirstLine { get; set; }
        public string UserAddressSecondLine { get; set; }
        public string UserAddressPostCode { get; set; }
        public string Height { get; set; }
        public string Weight { get; set; }
        public string PreexistingConditions { get; set; }
    }
}
