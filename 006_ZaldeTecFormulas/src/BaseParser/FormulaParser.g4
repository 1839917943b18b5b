// FormulaParser.g4 of the older plain generation (namespace ZaldeTec.Formulas.BaseParser): the grammar behind
// src/BaseParser/IFormulaParserListener.cs (81 entries, labels written with a capital letter), used by the plain
// pipeline (Generators, Visitors/GenerateASTVisitor, Listeners). It is the GardeBex grammar
// (src/GardeBex/BaseParser/FormulaParser.g4, shares its lexer FormulaLexer.g4) without the rules the GardeBex
// generation added (date functions, intervals, Concat, variable) and with the older compare rules EqCompare/operation.
// Regenerate with 006_ZaldeTecFormulas/generate-grammar.sh.
parser grammar FormulaParser;

options { tokenVocab = FormulaLexer; }

expression
    : exprSecondary EOF
    ;

exprSecondary
    : exprStatement                                         # ExprStatementLabel
    ;

exprStatement
    : MINUS exprStatement                                   # UnaryStatement
    | l=exprStatement multiply_or_division r=exprStatement  # BinaryStatement
    | l=exprStatement plus_or_minus r=exprStatement         # BinaryStatement
    | l=exprStatement AMPERSAND r=exprStatement             # AmpersandExpr
    | exprSimple                                            # SimpleStatement
    ;

exprSimple
    : number
    | QUOTE string QUOTE
    | char
    | constants
    | variableConstant
    | variableText
    | refFormula
    | mainEntity
    | aggregateFunc
    | ifFunc
    | gardeBexFunction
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
    : LPAREN exprStatement RPAREN                           # EmbeddedExpr
    ;

compareStatement
    : operation                                             # EqCompare
    ;

operation
    : EQ
    ;

ifOperation
    : compareStatement | NEQ | GT | LT | GTE | LTE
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
    : aggrArgs? entity                                      # AggrStat
    | aggrArgs? aggrOperation                               # AggrOp
    | aggrArgs? aggrGardeBexFunc                            # AggrGardeBexFuncStat
    ;

aggrOperation
    : aggrElement ((plus_or_minus | multiply_or_division) aggrElement)+
    ;

aggrElement
    : entity                                                # EntityAggrElement
    | LPAREN aggrOperation RPAREN                           # EmbeddedAggrElement
    | number                                                # NumberAggrElement
    | (mathFloor | mathRound | mathCeil | mathMod | mathFabs) # MathFunctionAggrElement
    ;

aggrGardeBexFunc
    : AGGR LPAREN exprSecondary (COMMA simpleEntity)+ RPAREN
    ;

distinctEntity
    : DISTINCT mainEntity
    ;

entity
    : distinctEntity                                        # EntityWithDistinct
    | mainEntity                                            # EntityField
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
      SET_END                                               # FiltersWithEntity
    | ENTITY_WITH_SET_IDENTIFIERS
      (filterWithIncludeValues | filterWithExcludeValues | filterWithoutValues)
      (COMMA (filterWithIncludeValues | filterWithExcludeValues | filterWithoutValues))*
      SET_END                                               # FiltersWithEntityAndIdentifiers
    | ONLY_SET_IDENTIFIERS                                  # FiltersOnlyIdentifiers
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
    | variableConstant
    | variableText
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

constants
    : CONSTANTS
    ;

// INTERVAL number typeInterval, alone or added to / taken from a date field.
