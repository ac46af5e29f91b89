/*
 * Lists server lifecycle states, most as a pair of in-progress and finished forms.
 */
namespace EltaVo;


public enum ServerStatus
{
    Started,
    Starting,
    Stopped,
    Stopping,
    Restarted,
    Restarting,
    Updated,
    Updating,
    Backuped,
    Backuping,
    Restored,
    Restoring,
    Deleting,
    Caution,
    Unknown
}
