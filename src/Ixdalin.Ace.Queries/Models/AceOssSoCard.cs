/*
 * Carries the state of one card found by its code data: its holder, its validity dates and the
 * holder's authorization dates. Flags mark a blacklisted card, a wrong card type, a wrong usage
 * type, a locked holder and a wrong holder class.
 */
using System;

namespace Ixdalin.Ace.Queries.Models
{
    public class AceOssSoCard
    {
        public bool BlackListedCard { get; set; }

        public string CredentialHolderId { get; set; }

        /// <summary>
        /// Uppercase hex of BinaryCodeData, so bytes 0A 1B 2C read as "0A1B2C".
        /// </summary>
        public string CodeData { get; set; }

        public byte[] BinaryCodeData { get; set; }

        public string CardType { get; set; }

        public bool InvalidCard { get; set; }

        public DateTime? CardValidFrom { get; set; }

        public DateTime? CardValidUntil { get; set; }

        public bool InvalidCardType { get; set; }

        public bool DeletedCard { get; set; }

        public bool InvalidCardUsageType { get; set; }

        public DateTime? CredentialHolderAuthorizationValidFrom { get; set; }

        public DateTime? CredentialHolderAuthorizationValidUntil { get; set; }

        public bool HasExtendedUnlockTime { get; set; }

        public bool LockedCredentialHolder { get; set; }

        public bool InvalidCredentialHolderClass { get; set; }
    }
}
