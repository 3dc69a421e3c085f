/*
 * Defines three stream states and the contract of a playable work item: identity, MRL and status,
 * plus setup, playback control and snapshot operations.
 */
namespace vs.com.galretro.pam.nivs.itf
{
    public enum StreamStatus
    {
        Playing,
        Stopped,
        Paused
    }

    public interface IiVRWorkItem
    {
        string PlayMRL { get; }
        string Name { get; }
        string MediaTypeName { get; }
        StreamStatus Status { get; }

        string player_snapshot();
        bool player_set_pause(bool DoPause);
        bool player_play();
        bool player_stop();
        bool IsPlaying { get; }
        bool init();
        bool start();
        void stop();
        string ID { get; }
    }
}
