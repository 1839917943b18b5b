// DateLexer.g4: lexer grammar of the user date formats (namespace ZaldeTec.Formulas.DateFormat.BaseParser), used by
// DateParser.g4. The token names and numbers are those of DateParser.cs (the tokens block fixes the numbering); the
// patterns are format codes whose length carries meaning for JodaDateFormatVisitor: YYYY/YY, MM/M, MMM, MMMM, DD/D,
// WW/W, WWW, WWWW, hh/h, mm/m, ss/s, SSS, AM/PM. The longest match wins; on equal length the rule written first wins,
// so the format codes stand before LETTER. No token is a single literal (DateParser.cs has no literal names), hence
// the character sets in place of quoted strings. Regenerate with 006_ZaldeTecFormulas/generate-grammar.sh.
lexer grammar DateLexer;

tokens {
    LETTER, OTHER_SYMBOLS, YEAR, MONTH, SHORT_MOTNH_NAME, FULL_MOTN_NAME, WEEK, SHORT_WEEK_NAME, FULL_WEEK_NAME, DAY,
    HOUR, MINUTE, SECOND, SPLIT_SECOND, DAY_PERIOD_AM, DAY_PERIOD_PM, SEPARATOR, DIGIT
}

YEAR : 'YYYY' | 'YY' | 'yyyy' | 'yy' ;
FULL_MOTN_NAME : [M] [M] [M] [M] ;
SHORT_MOTNH_NAME : [M] [M] [M] ;
MONTH : 'MM' | 'M' ;
FULL_WEEK_NAME : 'WWWW' | 'wwww' ;
SHORT_WEEK_NAME : 'WWW' | 'www' ;
WEEK : 'WW' | 'W' | 'ww' | 'w' ;
DAY : 'DD' | 'D' | 'dd' | 'd' ;
HOUR : 'HH' | 'H' | 'hh' | 'h' ;
MINUTE : 'mm' | 'm' ;
SECOND : 'ss' | 's' ;
SPLIT_SECOND : [S]+ ;
DAY_PERIOD_AM : 'AM' | 'am' ;
DAY_PERIOD_PM : 'PM' | 'pm' ;
SEPARATOR : [./\-:, ] ;
DIGIT : [0-9] ;
LETTER : [\p{L}] ;
OTHER_SYMBOLS : . ;
