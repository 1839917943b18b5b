/*
 * Names the two commands sent to a server: Start is 1, and Stop follows as 2.
 */
namespace ZaldeTec.Core.Enums;

public enum ActionToServer
{
    Start = 1,

    Stop
}
