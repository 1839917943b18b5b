/*
 * Records whether a password passed validation, with separate audit and error messages.
 */
namespace ZaldeTec.DTOs.UsersDTOs;

public record PasswordValidationResult(bool Valid, string AuditMessage, string ErrorMessage);
