/*
 * Owner-only list records: vaccinations with an expiry, medications with a dosage, and six
 * document kinds. Each record names its owner by UserId, which ApiServices queries by. The
 * document subclasses add no members, so only their type decides which web-service route carries
 * them.
 */
using System;

namespace EldaNex.Models
{
    public class PrivateVaccination
    {
        public string Id { get; set; }
        public string Vaccination { get; set; }
        /// <summary>
        /// This is not nullable, so an unset expiry is DateTime.MinValue, not null.
        /// </summary>
        public DateTime ExpirationDate { get; set; }
        public string UserId { get; set; }
    }

    public class PrivateMedication
    {
        public string Id { get; set; }
        public string Medication { get; set; }
        public string Dosage { get; set; }
        public string UserId { get; set; }
    }

    /// <summary>
    /// A stored document: its file lives in the service's folder of the same kind, under FileName.
    /// </summary>
    public abstract class PrivateDocument
    {
        public string Id { get; set; }
        public DateTime Date { get; set; }
        public string FileName { get; set; }
        public string UserId { get; set; }
    }

    public class PrivateMedicalRecord : PrivateDocument { }

    public class PrivateMedicalScan : PrivateDocument { }

    public class PrivateBloodResult : PrivateDocument { }

    public class PrivateUrineResult : PrivateDocument { }

    public class PrivateOtherResult : PrivateDocument { }

    public class PrivateOtherInformation : PrivateDocument { }
}
