/*
 * Declares an empty abstract record as a shared base type for connector records. It adds no
 * members of its own.
 */
namespace ZALDETEC.ExternalUserImport.DTO;

public abstract record AbstractUserConnector;
