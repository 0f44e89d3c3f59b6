namespace LanlaZa.BlueWhale.Dto.Heartbeat
{
    using System;

    /// <summary>
    /// The local pause of this process: one at a time, identified by its id.
    /// </summary>
    public sealed class Heartbeat
    {
        private readonly object _syncObject = new object();

        private Guid _pauseId = Guid.Empty;

        public static Heartbeat Instance { get; } = new Heartbeat();

        public DateTime PauseUntilExpiresIn(Guid pauseId, TimeSpan span)
        {
            lock (_syncObject)
            {
                _pauseId = pauseId;
                return DateTime.Now + span;
            }
        }

        public void PauseRelease(Guid pauseId)
        {
            lock (_syncObject)
            {
                if (_pauseId == pauseId)
                {
                    _pauseId = Guid.Empty;
                }
            }
        }
    }
}
