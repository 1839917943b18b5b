// FormulaParser.g4: parser grammar of the formula language (namespace ZaldeTec.Formulas.GardeBex.BaseParser), with
// FormulaLexer.g4. Rebuilt from the code that uses the generated parser: the rule and label names (the 101 entries of
// IFormulaParserListener, in this order), the accessors the visitors and listeners call (labels l/r/op,
// dataSetName/fieldName, year/month/day, period/month; single or list children) and the function shapes of
// ZaldeTec.Core FunctionType. Rules whose alternatives are all labelled (exprSecondary, exprStatement,
// concatExpression, aggregateStat, aggrElement, entity, filters, concatFunction, interval) have no entry of their own.
// GenerateASTVisitor folds the children of every rule it does not override, so the shape of these rules decides the
// node tree. Operator precedence: unary minus, then * /, then + -, then &.
// Regenerate with 006_ZaldeTecFormulas/generate-grammar.sh.
parser grammar FormulaParser;

options { tokenVocab = FormulaLexer; }

expression
    : exprSecondary EOF
    ;

exprSecondary
    : exprStatement                                         # exprStatementLabel
    ;

exprStatement
    : MINUS exprStatement                                   # unaryStatement
    | l=exprStatement multiply_or_division r=exprStatement  # binaryStatement
    | l=exprStatement plus_or_minus r=exprStatement         # binaryStatement
    | l=exprStatement AMPERSAND r=exprStatement             # ampersandExpr
    | exprSimple                                            # simpleStatement
    ;

exprSimple
    : number
    | QUOTE string QUOTE
    | char
    | constants
    | variable
    | refFormula
    | mainEntity
    | aggregateFunc
    | concatFunction
    | ifFunc
    | gardeBexFunction
    | dateFunction
    | mathFloor
    | mathRound
    | mathCeil
    | mathMod
    | mathFabs
    | stringLeft
    | stringRight
    | stringMid
    | stringLtrim
    | stringRtrim
    | stringTrim
    | stringUpper
    | stringLower
    | stringCapitalize
    | stringLen
    | stringReplace
    | stringSubfield
    | concatExpression
    ;

concatExpression
    : LPAREN exprStatement RPAREN                           # embeddedExpr
    ;

ifOperation
    : EQ | NEQ | GT | LT | GTE | LTE
    ;

plus_or_minus
    : PLUS | MINUS
    ;

multiply_or_division
    : MULT | DIV
    ;

number
    : MINUS? DEC
    ;

string
    : (QUOTED_TEXT | DOUBLE_QUOTED_TEXT | FIELD_TEXT)?
    ;

simpleEntity
    : QUOTE dataSetName=string QUOTE FIELD_START fieldName=string FIELD_END
    ;

ifFunc
    : IF LPAREN if COMMA ifTrue (COMMA ifFalse)? RPAREN
    ;

// A condition, or conditions joined by AND / OR (AND binds tighter), or NOT before one. Each alternative holds at
// most one AND, OR or NOT token: GenerateASTVisitor.VisitIf tests AND(), OR() and NOT() for null.
if
    : NOT if
    | if AND if
    | if OR if
    | (ifConditionExprWithEntity | ifConditionExpr | ifConditionBoolFunc | embeddedIf)
    ;

embeddedIf
    : LPAREN if RPAREN
    ;

ifConditionExpr
    : l=exprStatement op=ifOperation r=exprStatement
    ;

ifConditionExprWithEntity
    : l=mainEntity op=ifOperation r=mainEntity
    ;

ifConditionBoolFunc
    : gardeBexFunction
    ;

ifTrue
    : exprStatement
    ;

ifFalse
    : exprStatement
    ;

aggregateBegin
    : AGGR_FUNC LPAREN
    ;

aggregateFunc
    : aggregateBegin aggregateStat RPAREN
    ;

aggregateStat
    : aggrArgs? entity                                      # aggrStat
    | aggrArgs? aggrOperation                               # aggrOp
    | aggrArgs? aggrGardeBexFunc                            # aggrGardeBexFuncStat
    ;

aggrOperation
    : aggrElement ((plus_or_minus | multiply_or_division) aggrElement)+
    ;

aggrElement
    : entity                                                # entityAggrElement
    | LPAREN aggrOperation RPAREN                           # embeddedAggrElement
    | number                                                # numberAggrElement
    | (mathFloor | mathRound | mathCeil | mathMod | mathFabs) # mathFunctionAggrElement
    ;

aggrGardeBexFunc
    : AGGR LPAREN exprSecondary (COMMA simpleEntity)+ RPAREN
    ;

distinctEntity
    : DISTINCT mainEntity
    ;

entity
    : distinctEntity                                        # entityWithDistinct
    | mainEntity                                            # entityField
    ;

aggrArgs
    : filters groupFunc?
    | groupFunc
    ;

// The filters stand directly under the set: GenerateASTVisitor reads the set identifier from their parent.
filters
    : SET_START
      (filterWithIncludeValues | filterWithExcludeValues | filterWithoutValues)
      (COMMA (filterWithIncludeValues | filterWithExcludeValues | filterWithoutValues))*
      SET_END                                               # filtersWithEntity
    | ENTITY_WITH_SET_IDENTIFIERS
      (filterWithIncludeValues | filterWithExcludeValues | filterWithoutValues)
      (COMMA (filterWithIncludeValues | filterWithExcludeValues | filterWithoutValues))*
      SET_END                                               # filtersWithEntityAndIdentifiers
    | ONLY_SET_IDENTIFIERS                                  # filtersOnlyIdentifiers
    ;

filterWithIncludeValues
    : setEntity EQ arrayValues
    ;

filterWithExcludeValues
    : setEntity EXCLUDE_EQ arrayValues
    ;

filterWithoutValues
    : setEntity EQ
    ;

groupFunc
    : total_group groupBy?
    ;

total_group
    : TOTAL
    ;

groupBy
    : LT setEntity (COMMA setEntity)* GT
    ;

arrayValues
    : LBRACE value (COMMA value)* RBRACE
    ;

value
    : number
    | QUOTE string QUOTE
    | char
    | variable
    ;

refFormula
    : FIELD_START string FIELD_END
    ;

setEntity
    : simpleEntity
    ;

mainEntity
    : simpleEntity
    ;

variable
    : variableConstant
    | variableText
    ;

variableConstant
    : VARIABLE_CONSTANT
    ;

variableText
    : VARIABLE_TEXT
    ;

char
    : DOUBLE_QUOTE string DOUBLE_QUOTE
    ;

getSelectedCount
    : GET_SELECTED_COUNT LPAREN simpleEntity RPAREN
    ;

getFieldSelection
    : GET_FIELD_SELECTIONS LPAREN simpleEntity (COMMA QUOTE string QUOTE (COMMA DEC)?)? RPAREN
    ;

gardeBexFunction
    : getSelectedCount
    | getFieldSelection
    | simpleFunctionMainEntity
    | simpleFunctionStatement
    | constantsBoolFunctions
    ;

simpleFunctionMainEntity
    : ISNULL LPAREN mainEntity RPAREN
    ;

simpleFunctionStatement
    : ISNULL LPAREN exprSecondary RPAREN
    ;

constantsBoolFunctions
    : constants LPAREN RPAREN
    ;

mathFloor
    : FLOOR LPAREN exprStatement (COMMA exprStatement (COMMA exprStatement)?)? RPAREN
    ;

mathRound
    : ROUND LPAREN exprStatement (COMMA exprStatement (COMMA exprStatement)?)? RPAREN
    ;

mathCeil
    : CEIL LPAREN exprStatement (COMMA exprStatement (COMMA exprStatement)?)? RPAREN
    ;

mathMod
    : MOD LPAREN exprStatement COMMA exprStatement RPAREN
    ;

mathFabs
    : FABS LPAREN exprStatement RPAREN
    ;

stringInput
    : exprStatement
    ;

stringLeft
    : LEFT LPAREN stringInput COMMA stringInput RPAREN
    ;

stringRight
    : RIGHT LPAREN stringInput COMMA stringInput RPAREN
    ;

stringMid
    : MID LPAREN stringInput COMMA stringInput (COMMA stringInput)? RPAREN
    ;

stringLtrim
    : LTRIM LPAREN stringInput RPAREN
    ;

stringRtrim
    : RTRIM LPAREN stringInput RPAREN
    ;

stringTrim
    : TRIM LPAREN stringInput RPAREN
    ;

stringUpper
    : UPPER LPAREN stringInput RPAREN
    ;

stringLower
    : LOWER LPAREN stringInput RPAREN
    ;

stringCapitalize
    : CAPITALIZE LPAREN stringInput RPAREN
    ;

stringLen
    : LEN LPAREN stringInput RPAREN
    ;

stringReplace
    : REPLACE LPAREN stringInput COMMA stringInput COMMA stringInput RPAREN
    ;

stringSubfield
    : SUBFIELD LPAREN stringInput COMMA stringInput (COMMA stringInput)? RPAREN
    ;

// Concat({SetExpression} [TOTAL] [DISTINCT] field[, delimiter[, sort_weight]])
concatFunction
    : CONCAT LPAREN filters? groupFunc? entity (COMMA delimeter (COMMA sortWeight)?)? RPAREN  # concatAggregationFunction
    ;

delimeter
    : QUOTE string QUOTE
    ;

sortWeight
    : MINUS? mainEntity
    ;

constants
    : CONSTANTS
    ;

dateInput
    : interval
    | exprStatement
    ;

formatInput
    : exprStatement
    ;

dateFunction
    : date
    | today
    | addMonth
    | addYears
    | quarterStart
    | quarterEnd
    | yearStart
    | yearEnd
    | monthStart
    | monthEnd
    | now
    | makeDate
    ;

date
    : DATE LPAREN dateInput (COMMA formatInput)? RPAREN
    ;

today
    : TODAY LPAREN RPAREN
    ;

addMonth
    : ADD_MONTHS LPAREN dateInput COMMA exprStatement RPAREN
    ;

addYears
    : ADD_YEARS LPAREN dateInput COMMA exprStatement RPAREN
    ;

// INTERVAL number typeInterval, alone or added to / taken from a date field.
interval
    : INTERVAL exprStatement typeInterval                   # intervalLabel
    | mainEntity plus_or_minus interval                     # intervalPlusMinus
    ;

typeInterval
    : INTERVAL_TYPE
    ;

quarterStart
    : QUARTER_START LPAREN dateInput (COMMA period=exprStatement (COMMA month=exprStatement)?)? RPAREN
    ;

quarterEnd
    : QUARTER_END LPAREN dateInput (COMMA period=exprStatement (COMMA month=exprStatement)?)? RPAREN
    ;

yearStart
    : YEAR_START LPAREN dateInput (COMMA period=exprStatement (COMMA month=exprStatement)?)? RPAREN
    ;

yearEnd
    : YEAR_END LPAREN dateInput (COMMA period=exprStatement (COMMA month=exprStatement)?)? RPAREN
    ;

monthStart
    : MONTH_START LPAREN dateInput (COMMA period=exprStatement)? RPAREN
    ;

monthEnd
    : MONTH_END LPAREN dateInput (COMMA period=exprStatement)? RPAREN
    ;

now
    : NOW LPAREN exprStatement? RPAREN
    ;

makeDate
    : MAKE_DATE LPAREN year=dateInput (COMMA month=dateInput (COMMA day=dateInput)?)? RPAREN
    ;
