using System;

namespace EldaNex.Models
{
    /// <summary>
    /// An account's user record: who the person is and which implant is linked to them.
    /// </summary>
    public class LorsaniaUser
    {
        public string Id { get; set; }
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
        public DateTime? DateOfBirth { get; set; }
        public string PhoneNumber { get; set; }
        public string ImplantId { get; set; }
    }
}
