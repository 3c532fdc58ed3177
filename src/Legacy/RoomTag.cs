namespace BigWalkPublicLobbies.Legacy;

/// <summary>
/// Built-in match attribute used for public lobby framework advertising.</summary>
internal static class RoomTag
{
    /// <summary>
    /// Sessions advertised with this key set to AttributeValue are treated as open public lobbies.
    /// </summary>
    public const string AttributeKey = "bwpl_open";
    public const string AttributeValue = "1";
    public const string PasswordAttributeKey = "bwpl_password";
    public const string WorldNameAttributeKey = "world_name";
    public const string WorldUserNameAttributeKey = "world_username";
    /// <summary>
    /// Password limit counts bytes, not characters.
    /// </summary>
    public const int MaxPasswordBytes = 64;
}
