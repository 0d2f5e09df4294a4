/*
 * Carries a notification's text, optional version range, expiry, optional subscription flag and
 * read state.
 */
namespace PriveRex.Models
{
    public class SystemNotificationModel
    {
        public Guid Id { get; set; }

        /// <summary>
        /// Title and Body start as empty strings rather than null.
        /// </summary>
        public string Title { get; set; } = string.Empty;

        public string Body { get; set; } = string.Empty;

        public string MinimumVersion { get; set; }

        public string MaximumVersion { get; set; }

        public DateTime? ExpirationDate { get; set; }

        public bool? HasSubscription { get; set; }

        public DateTime DateCreated { get; set; }

        public bool IsRead { get; set; }

        public DateTime? DateRead { get; set; }
    }
}
