/*
 * Filter operators numbered from 0 by position; the @ in @in escapes the C# keyword in.
 */
namespace ZaldeTec.Core.Enums.External;

public enum ExternalFilterType
{
	like,
	notlike,
	starts,
	notstarts,
	ends,
	notends,
	@in,
	notin,
	isnull,
	@notnull,
	eq,
	gt,
	gteq,
	lt,
	lteq,
	neq,
	between,
	isowner,
	hasprivileges,
	notnullstrict
}
