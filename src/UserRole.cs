/*
 * Two user roles, with EnumMember setting the serialized text, for example Normal_User.
 */
using System.Runtime.Serialization;

public enum UserRole
{
    [EnumMember(Value = "Admin")]
    Admin,

    [EnumMember(Value = "Normal_User")]
    NormalUser
}
