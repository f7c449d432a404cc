grammar SimpleQuery;

options
{
    language = CSharp3;
    output = AST;
    tokenVocab = FilterTokens;
}

@lexer::namespace { Nordetra.ServiceModel.Query }
@parser::namespace { Nordetra.ServiceModel.Query }

// Lexer.ReportError does not count errors, so the lexer counts its own: any lexer error faults.
@lexer::members {
    public readonly System.Text.StringBuilder Errors = new System.Text.StringBuilder();
    public override void EmitErrorMessage(string msg) { Errors.AppendLine(msg); }
    public override void ReportError(RecognitionException e) { state.syntaxErrors++; base.ReportError(e); }
}

@parser::members {
    public readonly System.Text.StringBuilder Errors = new System.Text.StringBuilder();
    public override void EmitErrorMessage(string msg) { Errors.AppendLine(msg); }
}

public boolCommonExpression : orExpression EOF ;

orExpression : andExpression (OR^ andExpression)* ;

andExpression : notExpression (AND^ notExpression)* ;

notExpression : NOT^ notExpression | primary ;

primary
    : LPAREN! orExpression RPAREN!
    | operand (EQUALS^ | NOTEQUALS^ | LESSTHAN^ | GREATERTHAN^ | LESSTHANOREQUAL^ | GREATERTHANOREQUAL^) operand
    ;

operand : STRING | BOOL | INTEGER | ENTITY ;

AND : 'and' ;
OR : 'or' ;
EQUALS : 'eq' ;
NOTEQUALS : 'ne' ;
LESSTHAN : 'lt' ;
GREATERTHAN : 'gt' ;
LESSTHANOREQUAL : 'le' ;
GREATERTHANOREQUAL : 'ge' ;
NOT : 'not' ;
BOOL : 'true' | 'false' ;

// The text keeps the quotes and the backslashes; FilterTree strips and unescapes them.
STRING : '\'' ('\\' . | ~('\\' | '\''))* '\'' ;
INTEGER : '-'? ('0'..'9')+ ;
ENTITY : ('a'..'z' | 'A'..'Z' | '_') ('a'..'z' | 'A'..'Z' | '0'..'9' | '_')* ;
LPAREN : '(' ;
RPAREN : ')' ;
WS : (' ' | '\t' | '\r' | '\n')+ { $channel = Hidden; } ;
