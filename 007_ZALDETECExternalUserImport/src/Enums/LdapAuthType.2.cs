namespace ZALDETEC.ExternalUserImport.Enums
{
	/// <summary>
	/// An enumeration representing an authentication type.
	/// Simple - username/password.
	/// GSSAPI - It is used to manage the various types of Negotiate logins
	/// </summary>
	public enum LdapAuthType
    {
        /// <summary>
        /// The explicit values are kept as defined and must not be renumbered.
        /// </summary>
        Simple = 0x0a,
		GSSAPI = 0x5A,
    }
}
