using System;
using System.Linq;
using System.Runtime.Serialization;

using PokerGameServer;

namespace PokerGameServer
{
    /// <summary>
    /// The DataMember Order numbers fix the wire layout; a number must never be reused or changed,
    /// or peers with the old contract will read the wrong fields.
    /// </summary>
    [DataContract]
    [Serializable]
    public class MemberProfile
    {

        [DataMember(Order = 1)]
        public int Id { get; set; }

        [DataMember(Order = 2)]
        public string Username { get; set; }

        [DataMember(Order = 3)]
        public string Avatar { get; set; }

        [DataMember(Order = 4)]
        public string FirstName { get; set; }

        [DataMember(Order = 5)]
        public string LastName { get; set; }

        /// <summary>
        /// Either name part may be empty; Trim removes the leftover space, and an empty result
        /// falls back to Username.
        /// </summary>
        public string Name => $@"{this.FirstName} {this.LastName}".Trim();

        public string NameOrUsername
        {
            get
            {
                var name = this.Name;
                if (!string.IsNullOrEmpty(name))
                    return name;

                return this.Username;
            }
        }

        [DataMember(Order = 6)]
        public string Email { get; set; }

        /// <summary>
        /// Orders 16 to 18 were added after the earlier fields, so new fields take the next free
        /// number rather than their place in the list.
        /// </summary>
        [DataMember(Order = 18)]
        public string Address { get; set; }

        [DataMember(Order = 7)]
        public string State { get; set; }

        [DataMember(Order = 16)]
        public string Zip { get; set; }

        [DataMember(Order = 8)]
        public string City { get; set; }

        [DataMember(Order = 9)]
        public string Country { get; set; }

        [DataMember(Order = 17)]
        public string Phone { get; set; }

        [DataMember(Order = 10)]
        public int AgeGroup { get; set; }

        [DataMember(Order = 11)]
        public char Gender { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="MemberProfile"/> is activation.
        /// </summary>
        /// <value>
        ///   <c>true</c> if activation; otherwise, <c>false</c>.
        /// </value>
        public bool Activation { get; set; }

        /// <summary>
        /// Gets a value indicating whether this <see cref="MemberProfile"/> is complete for withdrawal.
        /// </summary>
        /// <value>
        ///   <c>true</c> if complete for this instance; otherwise, <c>false</c>.
        /// </value>
        public bool IsCompleteForWithdrawal => !string.IsNullOrWhiteSpace(this.FirstName)
                                               && !string.IsNullOrWhiteSpace(this.LastName)
                                               && !string.IsNullOrWhiteSpace(this.City)
                                               && !string.IsNullOrWhiteSpace(this.State)
                                               && !string.IsNullOrWhiteSpace(this.Country);

        [DataMember(Order = 12)]
        public DateTime DateJoined { get; set; }

        /// <summary>
        /// Gets or sets the affiliate password.
        /// </summary>
        /// <value>The affiliate password.</value>
        [DataMember(Order = 13)]
        public string Password { get; set; }

        [DataMember(Order = 14)]
        public string ReferalCode { get; set; }

        [DataMember(Order = 15)]
        public decimal Percentage { get; set; }

        [DataMember(Order = 20)]
        public bool ChatBan { get; set; }

        [DataMember(Order = 21)]
        public bool RunItTwice { get; set; }

        /// <summary>
        /// Converts bitcoin address to email format
        /// </summary>
        /// <param name="bitcoinAddress">The bitcoin address.</param>
        /// <returns>
        /// Fake email
        /// </returns>
        public static string BitcoinAddressToEmail(string bitcoinAddress)
        {
            return $"{bitcoinAddress}@example.com";
        }

        public override string ToString()
        {
            return $"#{this.Id} {this.Username}";
        }

        /// <summary>
        /// Converts email entered to bitcoin address for fake email
        /// </summary>
        /// <param name="email">The email.</param>
        /// <returns>Extracted bitcoin address from the email</returns>
        public static string EmailToBitcoinAddress(string email)
        {
            // The text before the first '@' is returned; a value without '@' makes IndexOf return
            // -1 and Substring throw.
            return email.Substring(0, email.IndexOf('@'));
        }

        public const string EmailRegEx =
            @"^(([-._+0-9a-zA-Z'])+@(([0-9a-zA-Z])+([-0-9a-zA-Z])*\.)+[a-zA-Z]{2,9})$";

        /// <summary>
        /// Allows an optional leading caret followed by 3 to 20 word characters.
        /// </summary>
        public const string UsernameRegEx = @"^[\^]?[0-9\w]{3,20}$";

        public const string RegExIpV4 = @"^([0-9]{1,3}\.){3}[0-9]{1,3}$";
    }
}
