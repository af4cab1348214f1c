/*
 * Three system-user roles, with EnumMember setting each one's serialized text.
 */
using System.Runtime.Serialization;

public enum SystemUserRole
{
    [EnumMember(Value = "Monitoring_Consolidator")]
    MC,  

    [EnumMember(Value = "PBS_Client")]
    PBS,

    [EnumMember(Value = "Admin")]
    Admin
}
