/*
 * Entity holding a secret key and a salt. DataType.Password only tags SecretKey as a password in
 * metadata.
 */
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Database.Entities;

public sealed class CredentialInfo
{
    [Key]
    public int Id { get; set; }

    [DataType(DataType.Password)]
    public string SecretKey { get; set; }

    public string Salt { get; set; }
}
