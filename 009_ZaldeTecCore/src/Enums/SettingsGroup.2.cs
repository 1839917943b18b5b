/*
 * Lowercase settings group names with implicit values from ldap (0) to backgroundprocess (13).
 */
namespace ZaldeTec.Core.Enums;

public enum SettingsGroup
{
    ldap,
    adusersimport,
    passwordpolicy,
    securitylogs,
    adlogin,
    cartography,
    failedaccess,
    tokenlifetime,
    useful,
    gpt,
    smtp,
    loadwindowsize,
    loginpage,
    backgroundprocess
}
