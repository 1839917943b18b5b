// Stand-in for the Kerberos.NET package, which no registry here serves. It holds only the members
// the web app calls (UserAuth/Kerberos/KerberosTicketAuthenticator.cs and
// Connectors/ExternalServices/ExternalTokensMemory/ExternalTokensMemoryService.cs): KeyTable,
// Krb5Config.Parse, KerberosAuthenticator.Authenticate, KerberosIdentity.GetDelegatedServiceTicket,
// the two exception types and the two KDC error codes.
// The key table and the krb5.conf text are really read and checked. Validating a ticket and asking
// a KDC for a delegated ticket need the Kerberos protocol itself, which this stand-in does not
// carry: Authenticate and GetDelegatedServiceTicket throw NotSupportedException, so a Kerberos
// sign-in or a Kerberos data-source connection fails with a clear message instead of passing.
using System.Buffers.Binary;
using System.Security.Claims;
using Kerberos.NET.Configuration;
using Kerberos.NET.Crypto;
using Kerberos.NET.Entities;
using Microsoft.Extensions.Logging;

namespace Kerberos.NET
{
    public class KerberosAuthenticator
    {
        private const string NotSupportedMessage =
            "Kerberos ticket validation is not available: the Kerberos.NET library is replaced by a stand-in in this build.";

        public KerberosAuthenticator(KeyTable keytab, ILoggerFactory? logger = null)
        {
            KeyTable = keytab ?? throw new ArgumentNullException(nameof(keytab));
        }

        public KerberosAuthenticator(string upn, KeyTable keytab, Krb5Config config, ILoggerFactory? logger = null)
            : this(keytab, logger)
        {
            if (string.IsNullOrWhiteSpace(upn))
                throw new ArgumentException("The service principal name is empty.", nameof(upn));

            ServicePrincipalName = upn;
            Config = config;
        }

        public KeyTable KeyTable { get; }

        public string? ServicePrincipalName { get; }

        public Krb5Config? Config { get; }

        public Task<ClaimsIdentity> Authenticate(string requestString)
        {
            if (string.IsNullOrWhiteSpace(requestString))
                throw new KerberosValidationException("The ticket is empty.");

            // The ticket must at least be base64, as the Negotiate header carries it.
            try
            {
                Convert.FromBase64String(requestString);
            }
            catch (FormatException e)
            {
                throw new KerberosValidationException("The ticket is not a base64 string.", e);
            }

            throw new NotSupportedException(NotSupportedMessage);
        }
    }

    public class KerberosIdentity : ClaimsIdentity
    {
        public Task<ApplicationSessionContext> GetDelegatedServiceTicket(string spn)
        {
            throw new NotSupportedException(
                "Requesting a delegated service ticket is not available: the Kerberos.NET library is replaced by a stand-in in this build.");
        }
    }

    public class ApplicationSessionContext
    {
        public ApplicationSessionContext(KrbApReq apReq)
        {
            ApReq = apReq;
        }

        public KrbApReq ApReq { get; }
    }

    public class KerberosValidationException : Exception
    {
        public KerberosValidationException(string message) : base(message) { }

        public KerberosValidationException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class KerberosProtocolException : Exception
    {
        public KerberosProtocolException(KrbError error)
            : base($"KDC error {error.ErrorCode}")
        {
            Error = error;
        }

        public KrbError Error { get; }
    }
}

namespace Kerberos.NET.Entities
{
    public enum KerberosErrorCode
    {
        KDC_ERR_NONE = 0,
        KDC_ERR_BADOPTION = 13,
        KDC_ERR_PREAUTH_FAILED = 24,
    }

    public class KrbError
    {
        public KerberosErrorCode ErrorCode { get; set; }
    }

    public class KrbApReq
    {
        private readonly byte[] _gssApiToken;

        public KrbApReq(byte[] gssApiToken)
        {
            _gssApiToken = gssApiToken;
        }

        public ReadOnlyMemory<byte> EncodeGssApi() => _gssApiToken;
    }
}

namespace Kerberos.NET.Crypto
{
    /// <summary>
    /// A keytab file (MIT format, versions 0x0501 and 0x0502): the version and every entry's length
    /// are checked, a malformed file gives InvalidDataException.
    /// </summary>
    public class KeyTable
    {
        public KeyTable(byte[] keytab)
        {
            ArgumentNullException.ThrowIfNull(keytab);

            if (keytab.Length < 2 || keytab[0] != 0x05 || (keytab[1] != 0x01 && keytab[1] != 0x02))
                throw new InvalidDataException("Unknown keytab version.");

            FileVersion = keytab[1];
            var position = 2;
            var entries = 0;

            while (position < keytab.Length)
            {
                if (position + 4 > keytab.Length)
                    throw new InvalidDataException("Truncated keytab entry length.");

                // Version 0x0501 stores numbers in host order, 0x0502 in network order.
                var span = keytab.AsSpan(position, 4);
                var size = FileVersion == 0x01
                    ? BinaryPrimitives.ReadInt32LittleEndian(span)
                    : BinaryPrimitives.ReadInt32BigEndian(span);
                position += 4;

                // A negative size marks a deleted entry (a hole) of that many bytes.
                var length = Math.Abs((long)size);
                if (position + length > keytab.Length)
                    throw new InvalidDataException("Truncated keytab entry.");

                if (size > 0)
                    entries++;

                position += (int)length;
            }

            EntriesCount = entries;
        }

        public int FileVersion { get; }

        public int EntriesCount { get; }
    }
}

namespace Kerberos.NET.Configuration
{
    /// <summary>
    /// krb5.conf read into its sections: each [section] holds its lines as key/value pairs, nested
    /// { } blocks are kept as the raw text of their lines.
    /// </summary>
    public class Krb5Config
    {
        public IDictionary<string, IList<KeyValuePair<string, string>>> Sections { get; } =
            new Dictionary<string, IList<KeyValuePair<string, string>>>(StringComparer.OrdinalIgnoreCase);

        public static Krb5Config Parse(string configuration)
        {
            ArgumentNullException.ThrowIfNull(configuration);

            var config = new Krb5Config();
            IList<KeyValuePair<string, string>>? current = null;

            foreach (var rawLine in configuration.Split('\n'))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';'))
                    continue;

                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    var name = line[1..^1].Trim();
                    if (!config.Sections.TryGetValue(name, out current))
                    {
                        current = new List<KeyValuePair<string, string>>();
                        config.Sections[name] = current;
                    }
                    continue;
                }

                if (current is null)
                    throw new FormatException($"krb5.conf line outside a section: {line}");

                var separator = line.IndexOf('=');
                current.Add(separator < 0
                    ? new KeyValuePair<string, string>(line, string.Empty)
                    : new KeyValuePair<string, string>(line[..separator].Trim(), line[(separator + 1)..].Trim()));
            }

            return config;
        }
    }
}
