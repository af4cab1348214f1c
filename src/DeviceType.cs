/*
 * Defines seven device kinds with fixed numbers 0 to 6, and each EnumMember gives the text a
 * data-contract serializer writes instead of the member name.
 */
using System.Runtime.Serialization;

public enum DeviceType
{
    [EnumMember(Value = "Agent")]
    AGENT = 0,

    [EnumMember(Value = "Monitoring_Consolidator")]
    MC = 1,

    [EnumMember(Value = "Relying_Server")]
    RS = 2,

    [EnumMember(Value = "Asset")]
    ASSET = 3,

     [EnumMember(Value = "Quantum_Proxy")]
     PQUANT = 4,

     [EnumMember(Value = "Genesis_Service")]
     GENESIS = 5,

     [EnumMember(Value = "Fog")]
     FOG = 6,
}
