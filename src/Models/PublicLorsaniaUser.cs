/*
 * Emergency profile, linked to its account by UserId and read by ApiServices without a token.
 * BloodType and Gender are enums, so a new object holds their zero members, A_POS and Male, until
 * they are set; NO_ANSWER has to be chosen explicitly. DateOfBirth is nullable and may stay unset.
 */
using System;

namespace EldaNex.Models
{
    /// <summary>
    /// The emergency information anyone who scans the implant may read.
    /// </summary>
    public class PublicLorsaniaUser
    {
        public string Id { get; set; }
        public string UserId { get; set; }
        public string EvteRex { get; set; }
        public string ContactName { get; set; }
        public string EmergencyContactName { get; set; }
        public string EmergencyContactAddressFirstLine { get; set; }
        public string EmergencyContactAddressSecondLine { get; set; }
        public DateTime? DateOfBirth { get; set; }
        public BloodType BloodType { get; set; }
        public Gender Gender { get; set; }
        public string GPAddressFirstLine { get; set; }
        public string GPAddressSecondLine { get; set; }
        public string PostCode { get; set; }
        public string Language { get; set; }
        public string Height { get; set; }
        public string Weight { get; set; }
        public string PreexistingConditions { get; set; }
        public string Other { get; set; }
    }
}
