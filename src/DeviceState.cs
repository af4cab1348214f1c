/// <summary>
/// Numbers the device states from NONE at 0 to GENESISDEPLOYED at 8.
/// </summary>
public enum DeviceState
{
    NONE = 0,
    DEPLOYED = 1,
    PROVISIONED = 2,
    DEVICECREATED = 3,
    PROVISIONCONFIGSENT = 4,
    SERIALHASHVERIFIED = 5,
    AUTHENTICATED = 6,
    SYNCHRONIZED = 7,
    GENESISDEPLOYED = 8,
}
