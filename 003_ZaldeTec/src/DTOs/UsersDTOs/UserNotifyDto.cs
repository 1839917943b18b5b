/*
 * Pairs a user entity with the kind of change that happened to it.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities.Identity;

namespace ZaldeTec.DTOs.UsersDTOs;

public record UserNotifyDto(ZaldeTecUser ZaldeTecUser, ChangeType ChangeType);
