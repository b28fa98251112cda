/*
 * Public list entries, one item per record, each tied to its user by UserId. ApiServices reads
 * them without a token.
 */
namespace EldaNex.Models
{
    public class PublicVaccination
    {
        public string Id { get; set; }
        public string Vaccination { get; set; }
        public string UserId { get; set; }
    }

    public class PublicAllergy
    {
        public string Id { get; set; }
        public string Allergy { get; set; }
        public string UserId { get; set; }
    }

    public class PublicMedication
    {
        public string Id { get; set; }
        public string Medication { get; set; }
        public string UserId { get; set; }
    }
}
