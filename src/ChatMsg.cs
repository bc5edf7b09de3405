namespace Loadout
{
    /// <summary>One chat message as the host delivers it.</summary>
    public sealed class ChatMsg
    {
        public string User, Display, Message, MessageId, Platform;
        public bool IsModerator, IsBroadcaster, IsVip, IsSubscribed;

        public bool IsEmpty { get { return string.IsNullOrEmpty(Message); } }

        /// <summary>4 broadcaster, 3 moderator, 2 VIP, 1 subscriber, else 0.</summary>
        public int Rank()
        {
            return IsBroadcaster ? 4 : IsModerator ? 3 : IsVip ? 2 : IsSubscribed ? 1 : 0;
        }
    }
}
