/*
 * Plain data for one listed room; Key is its join code, and -1 player counts mean unknown.
 */
namespace BigWalkPublicLobbies.Legacy;

public class RoomInfo
{
    public string JoinCode;
    public string WorldName;
    public string HostName;
    public string Tag;
    public string Password;
    public bool HasPasswordAttribute;

    public string Key => JoinCode;

    public int CurrentPlayers = -1;
    public int MaxPlayers = -1;
}
