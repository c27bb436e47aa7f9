/*
 * Serializable request and reply shapes for talking to the account server: sign-in, the weapon
 * catalog, nonces and integrity checks, profile and loadout changes, purchases and tickets. Each
 * class has only public fields and no logic, so a field-based serializer can map them by name.
 * ProfileDto is the shared piece, nested in both AuthResponse and ProfileResponse.
 */
using System;

namespace AlsaTo.Accounts
{
    /// <summary>
    /// An account as the account server shows it to its owner.
    /// </summary>
    [Serializable]
    public sealed class ProfileDto
    {
        public string accountId;
        public string displayName;
        public bool onboarded;
        public int coins;
        public int kills;
        public int deaths;
        /// <summary>
        /// A new instance starts with an empty array rather than null.
        /// </summary>
        public string[] owned = Array.Empty<string>();
        public string primary;
        public string secondary;
        public string body;
        public string turnStyle;
        /// <summary>"ok", "flagged", "blocked", or anything else while pending.</summary>
        public string integrity;
        public string integrityDetail;
        /// <summary>
        /// Read together with banPermanent and banUntil, which qualify how long the ban lasts.
        /// </summary>
        public bool banned;
        public string banReason;
        public bool banPermanent;
        /// <summary>Unix seconds; 0 with a ban means until further notice.</summary>
        public long banUntil;
        /// <summary>On the playtest list.</summary>
        public bool beta;
    }

    [Serializable]
    public sealed class AuthRequest
    {
        public string deviceId;
        public string secret;
        public string platform;
        public string clientVersion;
    }

    [Serializable]
    public sealed class AuthResponse
    {
        /// <summary>
        /// Comes back together with the profile, so a single sign-in reply is enough to fill the
        /// account view.
        /// </summary>
        public string token;
        public ProfileDto profile;
    }

    [Serializable]
    public sealed class CatalogItemDto
    {
        public string id;
        public int price;
    }

    [Serializable]
    public sealed class CatalogResponse
    {
        public CatalogItemDto[] weapons;
        /// <summary>
        /// Sent with the weapon prices, so one catalog reply gives both what items cost and what a
        /// kill earns.
        /// </summary>
        public int killReward;
    }

    [Serializable]
    public sealed class NonceResponse
    {
        public string nonce;
        /// <summary>"off" skips the device scan, "full" asks for the deep one.</summary>
        public string guard;
    }

    [Serializable]
    public sealed class IntegrityResponse
    {
        public string verdict;
        public string[] reasons;
    }

    [Serializable]
    public sealed class ProfileResponse
    {
        public ProfileDto profile;
        /// <summary>
        /// Carried beside the updated profile in the reply to a profile change.
        /// </summary>
        public string message;
    }

    [Serializable]
    public sealed class OnboardRequest
    {
        public string displayName;
        public string turnStyle;
        public string body;
    }

    [Serializable]
    public sealed class BodyRequest
    {
        public string body;
    }

    [Serializable]
    public sealed class BuyRequest
    {
        public string weaponId;
    }

    [Serializable]
    public sealed class LoadoutRequest
    {
        public string primary;
        public string secondary;
    }

    [Serializable]
    public sealed class EosTokenResponse
    {
        public string token;
    }

    [Serializable]
    public sealed class TicketResponse
    {
        public string ticket;
    }
}
