/*
 * Payload of the load response: a status text and an identifier, both strings.
 */
using System.Diagnostics.CodeAnalysis;

namespace ZaldeTec.ViewModels.DataSet.External.Admin.PostEtlLoad;

public sealed record ExternalAdminDataSetLoadResponseValue(string Status, string Id);
