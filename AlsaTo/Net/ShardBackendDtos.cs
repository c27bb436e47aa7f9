/*
 * Declares the shapes of the data a shard sends to the account server and gets back. There are
 * four requests: a kill to be paid, a violation, one player's report of another, and a general
 * server event. Only kills and violations have a reply class here. Each is a sealed [Serializable]
 * class made only of public fields, with no logic. Every request carries a shard number next to
 * its own fields.
 */
using System;

namespace AlsaTo.Net
{
    // What a shard tells the account server over its private channel, and what it hears back.

    [Serializable]
    public sealed class KillRequest
    {
        /// <summary>"session:victimObjectId:lifeId", paid once.</summary>
        public string killId;
        public string killer;
        public string victim;
        public int shard;
        public string weapon;
        public string wound;
    }

    [Serializable]
    public sealed class KillResponse
    {
        public bool granted;
        public string reason;
        public int amount;
        /// <summary>The killer's balance after the reward.</summary>
        public int coins;
    }

    [Serializable]
    public sealed class ViolationRequest
    {
        public string account;
        public int shard;
        public string kind;
        public string detail;
        public int points;
        public bool kicked;
    }

    [Serializable]
    public sealed class ViolationResponse
    {
        public bool banned;
        public int points24h;
    }

    [Serializable]
    public sealed class ReportRequest
    {
        public string reporter;
        public string target;
        public int shard;
        public string reason;
        public string detail;
    }

    [Serializable]
    public sealed class ServerEventRequest
    {
        public string category;
        public string kind;
        public string account;
        public int shard;
        public int players;
        public string text;
    }
}
