/*
 * Turns .NET literal values into Expr nodes; every number arrives as double, so integers also pass
 * through double.
 */
using System;

namespace ZaldeTec.DataHandlers.ExpressionBuilder;

public interface IBasicDataTypesExpressionBuilder
{
	Expr Number(double value);
	Expr String(string value);
	Expr DateTime(DateTime value);
	Expr Date(DateOnly value);
	Expr Time(TimeOnly value);
	Expr Boolean(bool value);
}
