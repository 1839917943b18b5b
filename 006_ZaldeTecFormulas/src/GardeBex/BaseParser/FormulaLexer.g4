// FormulaLexer.g4: lexer grammar of the formula language (namespace ZaldeTec.Formulas.GardeBex.BaseParser), used by
// FormulaParser.g4. Rebuilt from the code that uses it: the token names AGGR_FUNC, CONSTANTS, ONLY_SET_IDENTIFIERS,
// ENTITY_WITH_SET_IDENTIFIERS, DEC, MINUS, AND, OR, NOT are those the visitors call; the function keywords and their
// argument shapes are those of ZaldeTec.Core FunctionType. Keywords are case-insensitive (NULL/TRUE/FALSE and the
// interval types are compared after ToUpper / parsed ignoring case).
//   'DataSet'[Field]   an entity; the names come without quotes and brackets (modes IN_QUOTE and IN_FIELD), so the
//                      `string` rule's text and start index are the name itself (NameFinderListener)
//   [Name]             a reference to a public formula
//   $(name), $(=name)  a text variable and a constant variable
//   {1} {$}            set identifiers; {1<...>}, {$<...>}, {<...>} sets with filters (mode IN_SET, where {1} is a
//                      value list again)
// Regenerate with 006_ZaldeTecFormulas/generate-grammar.sh.
lexer grammar FormulaLexer;

options { caseInsensitive = true; }

AGGR_FUNC : 'SUM' | 'COUNT' | 'AVG' | 'MIN' | 'MAX' | 'MEDIAN' ;
AGGR : 'AGGR' ;
CONCAT : 'CONCAT' ;
IF : 'IF' ;
AND : 'AND' ;
OR : 'OR' ;
NOT : 'NOT' ;
TOTAL : 'TOTAL' ;
DISTINCT : 'DISTINCT' ;
CONSTANTS : 'NULL' | 'TRUE' | 'FALSE' ;
ISNULL : 'ISNULL' ;
GET_SELECTED_COUNT : 'GETSELECTEDCOUNT' ;
GET_FIELD_SELECTIONS : 'GETFIELDSELECTIONS' | 'GETFIELDSELECTION' ;
FLOOR : 'FLOOR' ;
ROUND : 'ROUND' ;
CEIL : 'CEIL' ;
MOD : 'MOD' ;
FABS : 'FABS' ;
LEFT : 'LEFT' ;
RIGHT : 'RIGHT' ;
MID : 'MID' ;
LTRIM : 'LTRIM' ;
RTRIM : 'RTRIM' ;
TRIM : 'TRIM' ;
UPPER : 'UPPER' ;
LOWER : 'LOWER' ;
CAPITALIZE : 'CAPITALIZE' ;
LEN : 'LEN' ;
REPLACE : 'REPLACE' ;
SUBFIELD : 'SUBFIELD' ;
DATE : 'DATE' ;
TODAY : 'TODAY' ;
NOW : 'NOW' ;
ADD_MONTHS : 'ADDMONTHS' ;
ADD_YEARS : 'ADDYEARS' ;
INTERVAL : 'INTERVAL' ;
INTERVAL_TYPE : 'SECOND' | 'MINUTE' | 'HOUR' | 'DAY' | 'WEEK' | 'MONTH' | 'QUARTER' | 'YEAR' ;
QUARTER_START : 'QUARTERSTART' ;
QUARTER_END : 'QUARTEREND' ;
YEAR_START : 'YEARSTART' ;
YEAR_END : 'YEAREND' ;
MONTH_START : 'MONTHSTART' ;
MONTH_END : 'MONTHEND' ;
MAKE_DATE : 'MAKEDATE' ;

ONLY_SET_IDENTIFIERS : '{' [1$] '}' ;
ENTITY_WITH_SET_IDENTIFIERS : '{' [1$] '<' -> pushMode(IN_SET) ;
SET_START : '{<' -> pushMode(IN_SET) ;

VARIABLE_CONSTANT : '$(=' ~[)]+ ')' ;
VARIABLE_TEXT : '$(' ~[=)] ~[)]* ')' ;
DEC : [0-9]+ ('.' [0-9]+)? ;

LPAREN : '(' ;
RPAREN : ')' ;
LBRACE : '{' ;
RBRACE : '}' ;
COMMA : ',' ;
AMPERSAND : '&' ;
PLUS : '+' ;
MINUS : '-' ;
MULT : '*' ;
DIV : '/' ;
EXCLUDE_EQ : '-=' ;
EQ : '=' ;
NEQ : '<>' ;
GTE : '>=' ;
LTE : '<=' ;
GT : '>' ;
LT : '<' ;

QUOTE : '\'' -> pushMode(IN_QUOTE) ;
DOUBLE_QUOTE : '"' -> pushMode(IN_DOUBLE_QUOTE) ;
FIELD_START : '[' -> pushMode(IN_FIELD) ;

WS : [ \t\r\n]+ -> skip ;

// Inside {1< ... >}: the filters of a set, closed by >}.
mode IN_SET;
SET_END : '>' [ \t\r\n]* '}' -> popMode ;
SET_QUOTE : '\'' -> type(QUOTE), pushMode(IN_QUOTE) ;
SET_DOUBLE_QUOTE : '"' -> type(DOUBLE_QUOTE), pushMode(IN_DOUBLE_QUOTE) ;
SET_FIELD_START : '[' -> type(FIELD_START), pushMode(IN_FIELD) ;
SET_VARIABLE_CONSTANT : '$(=' ~[)]+ ')' -> type(VARIABLE_CONSTANT) ;
SET_VARIABLE_TEXT : '$(' ~[=)] ~[)]* ')' -> type(VARIABLE_TEXT) ;
SET_DEC : [0-9]+ ('.' [0-9]+)? -> type(DEC) ;
SET_LBRACE : '{' -> type(LBRACE) ;
SET_RBRACE : '}' -> type(RBRACE) ;
SET_COMMA : ',' -> type(COMMA) ;
SET_EXCLUDE_EQ : '-=' -> type(EXCLUDE_EQ) ;
SET_EQ : '=' -> type(EQ) ;
SET_MINUS : '-' -> type(MINUS) ;
SET_WS : [ \t\r\n]+ -> skip ;

// Inside '...': a data set name or a text; '' stands for one quote.
mode IN_QUOTE;
QUOTED_TEXT : (~['] | '\'\'')+ ;
QUOTE_END : '\'' -> type(QUOTE), popMode ;

// Inside "...": a text.
mode IN_DOUBLE_QUOTE;
DOUBLE_QUOTED_TEXT : (~["] | '""')+ ;
DOUBLE_QUOTE_END : '"' -> type(DOUBLE_QUOTE), popMode ;

// Inside [...]: a field name or the name of a public formula.
mode IN_FIELD;
FIELD_TEXT : ~[\]]+ ;
FIELD_END : ']' -> popMode ;
