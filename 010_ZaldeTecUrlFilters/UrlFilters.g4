// Filters passed in a URL, e.g.  'Sales'.[Region] eq "North","South" and 'Sales'.[Year] eq 2024
// Rule names, order and accessors follow src/Grammars/IUrlFiltersListener.cs and
// src/Visitors/UrlFilterVisitor.cs. Regenerate the C# in src/Grammars with generate-grammar.sh.
grammar UrlFilters;

filter   : combExpr EOF ;
combExpr : expr (comb expr)* ;
expr     : path op value (',' value)* ;
path     : DATASET_NAME '.' FIELD_NAME ;
// any word: UrlFilterVisitor accepts "eq" and throws InvalidFilterOperationException for the rest
op       : OPERATION ;
// OR parses but UrlFilterVisitor rejects it with CombFilterOperationException
comb     : AND | OR ;
value    : STRING | INT ;

AND          : '&' | [aA][nN][dD] ;
OR           : '|' | [oO][rR] ;
OPERATION    : [a-zA-Z]+ ;
DATASET_NAME : '\'' ~['\r\n]+ '\'' ;
FIELD_NAME   : '[' ~[\]\r\n]+ ']' ;
STRING       : '"' ~["\r\n]* '"' ;
INT          : '-'? [0-9]+ ;
WS           : [ \t\r\n]+ -> skip ;
