/*
 * Packs an admin's per-page create, read, update and delete rights into a fixed set of 69 bits and
 * converts them to and from Base64. The first constructor walks each page of an AdminPages object
 * and, through EnableModifierFlags, sets the bit assigned to each allowed operation. The second
 * constructor rebuilds the bits from a string made by ToBase64String. The bits can be read out as
 * a '0'/'1' string, a bool array, a 9-byte array or Base64, all in the same index order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using ZaldeTec.Database.Entities.Admin;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes.Admin;

namespace ZaldeTec.Services.AdminPermissions
{
    public class AdminPermissionsEncoder
    {
        /// <summary>
        /// The highest bit index in the constructor's table is 68, so every index stays below this
        /// count; the fixed 9 bytes in ToByteArray hold at most 72 bits.
        /// </summary>
        private const int PERMISSIONS_COUNT = 69;
        private readonly BitArray _permissionFlags;

        public AdminPermissionsEncoder(AdminPages adminPages)
        {
            _permissionFlags = new BitArray(PERMISSIONS_COUNT);

            // With no pages, every bit stays false, so the encoded result is 69 zero bits.
            if (adminPages == null || adminPages.Pages == null)
                return;

            foreach (var page in adminPages.Pages)
            {
                // Indexes 0 to 68 are each used by exactly one case, so grants on different pages
                // never share a bit; page types not listed here set nothing.
                switch (page.Key)
                {
                    case AdminPageType.Users:
                        EnableModifierFlags(page.Modifiers, 0, 1, 2, 3); //C R U D
                        break;
                    case AdminPageType.Groups:
                        EnableModifierFlags(page.Modifiers, 4, 5, 6, 7); //C R U D
                        break;
                    case AdminPageType.Licenses:
                        // A null slot marks an operation this page has no bit for; granting it
                        // makes EnableModifierFlags throw instead of ignoring it, e.g. Update on
                        // Licenses.
                        EnableModifierFlags(page.Modifiers, 8, 9, null, null); //C R
                        break;
                    case AdminPageType.LicensesPro:
                        EnableModifierFlags(page.Modifiers, 10, 11, 12, null); //C R U
                        break;
                    case AdminPageType.LicensesBase:
                        EnableModifierFlags(page.Modifiers, 13, 14, 15, null); //C R U
                        break;
                    case AdminPageType.DirectoryManagement:
                        EnableModifierFlags(page.Modifiers, 16, 17, 18, 19); //C R U D
                        break;
                    case AdminPageType.Shared:
                        EnableModifierFlags(page.Modifiers, 20, 21, 22, 23); //C R U D
                        break;
                    case AdminPageType.Logs:
                        EnableModifierFlags(page.Modifiers, null, 24, null, null); //R
                        break;
                    case AdminPageType.Settings:
                        EnableModifierFlags(page.Modifiers, null, 25, 26, null); //R U
                        break;
                    case AdminPageType.SecurityRules:
                        EnableModifierFlags(page.Modifiers, 27, 28, 29, 30); //C R U D
                        break;
                    case AdminPageType.AdminSecurityRules:
                        EnableModifierFlags(page.Modifiers, 31, 32, 33, 34); //C R U D
                        break;
                    case AdminPageType.ModifiersAudit:
                        EnableModifierFlags(page.Modifiers, null, 35, null, null); //R
                        break;
                    case AdminPageType.RlsOmit:
                        EnableModifierFlags(page.Modifiers, 36, 37, 38, 39); //C R U D
                        break;
                    case AdminPageType.UserConnector:
                        EnableModifierFlags(page.Modifiers, 40, 41, 42, 43); //C R U D
                        break;
                    case AdminPageType.UsefulLinks:
                        EnableModifierFlags(page.Modifiers, 44, 45, 46, 47); //C R U D
                        break;
                    case AdminPageType.EmailReports:
                        EnableModifierFlags(page.Modifiers, 48, 49, 50, 51); //C R U D
                        break;
                    case AdminPageType.LicensesRules:
                        EnableModifierFlags(page.Modifiers, 52, 53, 54, 55); //C R U D
                        break;
                    case AdminPageType.Applications:
                        EnableModifierFlags(page.Modifiers, null, 56, 57, 58); //R U D
                        break;
                    case AdminPageType.GeoServers:
                        EnableModifierFlags(page.Modifiers, 59, 60, 61, 62); //C R U D
                        break;
                    case AdminPageType.SpecialAPI:
                        EnableModifierFlags(page.Modifiers, 63, null, null, null); //C
                        break;
                    case AdminPageType.Themes:
                        EnableModifierFlags(page.Modifiers, 64, 65, 66, 67); //C R U D
                        break;
                    case AdminPageType.ExperimentalFeatures:
                        EnableModifierFlags(page.Modifiers, 68, null, null, null); //C
                        break;
                }
            }
        }

        /// <summary>
        /// Invalid Base64 makes Convert throw FormatException.
        /// </summary>
        public AdminPermissionsEncoder(string base64EncodedPermissions)
        {
            var permissionsByteArray = Convert.FromBase64String(base64EncodedPermissions);
            // BitArray reads each byte least significant bit first, so bit i comes from byte i/8.
            // Setting Length drops the 3 padding bits of a 9-byte input, or pads a shorter input
            // with false.
            _permissionFlags = new BitArray(permissionsByteArray) { Length = PERMISSIONS_COUNT };
        }

        public string ToBitString()
        {
            // Character i matches bit i, e.g. only Read on Users gives "01" followed by 67 zeros.
            var bitString = new StringBuilder(capacity: PERMISSIONS_COUNT);
            foreach (bool bitFlag in _permissionFlags)
                bitString.Append(bitFlag ? '1' : '0');
            return bitString.ToString();
        }


        public bool[] ToBitArray()
        {
            // The array has one entry per bit, copied in index order.
            var permBits = new bool[PERMISSIONS_COUNT];
            _permissionFlags.CopyTo(permBits, 0);
            return permBits;
        }

        /// <summary>
        /// Convert 69 bits to byte array with 72 bits and add 3 bits with 0 in the end
        /// </summary>
        public byte[] ToByteArray()
        {
            var permByte = new byte[9];
            // Bit i lands in byte i/8 at position i%8 from the least significant end, e.g. bit 68
            // (ExperimentalFeatures Create) becomes 0x10 in byte 8.
            _permissionFlags.CopyTo(permByte, 0);
            return permByte;
        }


        public string ToBase64String()
        {
            // Nine bytes encode to 12 Base64 characters with no padding, and the string
            // constructor reads them back to the same 69 bits.
            return Convert.ToBase64String(ToByteArray());
        }

        /// <summary>
        /// Enables the flags passed by index; throws if a requested flag index is null
        /// </summary>
        private void EnableModifierFlags(IEnumerable<AdminPageModifier> modifiers, int? createFlagIndex, int? readFlagIndex,
            int? updateFlagIndex, int? deleteFlagIndex)
        {
            void EnableFlagOrThrow(int? flagIndex)
            {
                // If the index is null, the throw comes after earlier grants in the same loop have
                // already set bits, but the exception leaves the constructor, so no half-filled
                // encoder is returned.
                _permissionFlags[flagIndex ?? throw new ArgumentException()] = true;
            }

            foreach (var modifier in modifiers)
            {
                switch (modifier.Modifier)
                {
                    case AllowOperationType.Create:
                        EnableFlagOrThrow(createFlagIndex);
                        break;
                    case AllowOperationType.Read:
                        EnableFlagOrThrow(readFlagIndex);
                        break;
                    case AllowOperationType.Update:
                        EnableFlagOrThrow(updateFlagIndex);
                        break;
                    case AllowOperationType.Delete:
                        EnableFlagOrThrow(deleteFlagIndex);
                        break;
                    default:
                        // Operation values outside the four known ones are also rejected instead
                        // of being skipped.
                        throw new ArgumentException();
                }
            }
        }
    }
}
