// The controller's script language. The labels name the listener's callbacks, and each alternative
// keeps its children where valvarioCListener reads them (context.children[N]).
grammar valvarioC;

program : (funcDeclaration | statement)* EOF ;

// ---- Declarations ----
declaration
    : 'const' NAME '=' numberLiteral ';'                                              #CONSTDEC_NUMBER
    | storage? classDef? typeDef varDecList ';'                                        #VARDEC
    | storage? classDef? typeDef NAME arrayDim ';'                                     #VARDEC_ARRAY
    | storage? classDef? typeDef NAME '=' numberLiteral ';'                            #VARINIT_NUMBER
    | storage? classDef? typeDef NAME '=' NAME ';'                                     #VARINIT_CONST
    | storage? classDef? typeDef NAME arrayDim '=' '{' arrayValues '}' ';'             #VARINIT_ARRAY
    | storage? classDef? typeDef NAME '=' 'query' '(' configParams ')' ';'             #QUERYDEC
    | storage? classDef? typeDef NAME arrayDim '=' 'query' '(' configParams ')' ';'    #QUERYDEC_ARRAY
    | 'alias' NAME 'as' NAME arrayDim? ';'                                             #VARDEC_ALIAS
    | 'alias' NAME 'as' NAME arrayDim? '.' (NUMBER | NAME) ';'                         #VARDEC_ALIAS_BIT
    | 'slave' '(' configParams ')' ';'                                                 #SLAVEDEC
    ;

storage : 'static' #STORAGE ;
classDef : ('telemetry' | 'attribute' | 'shared' | 'calendar') #CLASS_DEF ;
typeDef : ('int' | 'uint' | 'long' | 'ulong' | 'float') #TYPE_DEF ;

varDecList : varDecMult* varDecSingle ;
varDecMult : NAME ',' #VARDECLIST_MULT ;
varDecSingle : NAME #VARDECLIST_SINGLE ;

arrayDim
    : '[' NUMBER ']'                  #ARRAY_1D_LITERAL
    | '[' NAME ']'                    #ARRAY_1D_CONSTANT
    | '[' NUMBER DIMSEP NUMBER ']'    #ARRAY_2D_LITERAL_LITERAL
    | '[' NAME DIMSEP NAME ']'        #ARRAY_2D_CONSTANT_CONSTANT
    | '[' NUMBER DIMSEP NAME ']'      #ARRAY_2D_LITERAL_CONSTANT
    | '[' NAME DIMSEP NUMBER ']'      #ARRAY_2D_CONSTANT_LITERAL
    ;

arrayValues : '-'? NUMBER (',' '-'? NUMBER)* ;
configParams : configParam (',' configParam)* ;
configParam : NAME | NUMBER | STRING ;

numberLiteral
    : NUMBER        #NUMBER_EXPRESSION
    | '-' NUMBER    #NEGATIVE_NUMBER_EXPRESSION
    ;

// ---- Statements ----
statement
    : declaration                                                                       #DECLARATION_STATEMENT
    | '{' statement* '}'                                                                #BLOCK_STATEMENT
    | assignment ';'                                                                    #ASSIGNMENT_STATEMENT
    | increment ';'                                                                     #INCREMENT_STATEMENT
    | functionCall ';'                                                                  #FUNCTION_STATEMENT
    | ifExpressionWithElse thenStatementWithElse elseStatement                          #IF_ELSE_STATEMENT
    | ifExpressionWithoutElse thenStatementWithoutElse                                  #IF_STATEMENT
    | whileExpression whileThenStatement                                                #WHILE_STATEMENT
    | 'for' '(' forAssignment ';' forExpression ';' forUpdate ')' forThenStatement      #FOR_STATEMENT
    | 'task' '{' statement* '}'                                                         #TASK_STATEMENT
    | 'return' expression1 ';'                                                          #RETURN_WITH_VALUE
    | 'return' ';'                                                                      #RETURN_VOID
    ;

ifExpressionWithElse : 'if' '(' expression1 ')' #IF_EXPRESSION_WITH_ELSE ;
thenStatementWithElse : statement #THEN_STATEMENT_WITH_ELSE ;
elseStatement : 'else' statement #ELSE_STATEMENT ;
ifExpressionWithoutElse : 'if' '(' expression1 ')' #IF_EXPRESSION_WITHOUT_ELSE ;
thenStatementWithoutElse : statement #THEN_STATEMENT_WITHOUT_ELSE ;
whileExpression : 'while' '(' expression1 ')' #WHILE_EXPRESSION ;
whileThenStatement : statement #WHILE_THEN_STATEMENT ;
forAssignment : assignment #FOR_ASSIGNMENT ;
forExpression : expression1 #FOR_EXPRESSION ;
forUpdate : (assignment | increment) #FOR_UPDATE ;
forThenStatement : statement #FOR_THEN_STATEMENT ;

funcDeclaration : 'function' NAME '(' (funcParamDecl (',' funcParamDecl)*)? ')' funcBlockStatement #FUNCDEC ;
funcParamDecl : typeDef NAME #FUNC_PARAM_DECL ;
funcBlockStatement : '{' statement* '}' ;

assignment
    : NAME '=' expression1                                                              #ASSIGNMENT_VAR
    | NAME compoundOperator '=' expression1                                             #ASSIGNMENT_COMPOUND_VAR
    | NAME '.' (NUMBER | NAME) '=' expression1                                          #ASSIGNMENT_VARBIT
    | NAME '[' expression1 ']' '=' expression2                                          #ASSIGNMENT_ARRAY
    | NAME '[' expression1 ']' compoundOperator '=' expression2                         #ASSIGNMENT_COMPOUND_ARRAY
    | NAME '[' expression1 DIMSEP expression2 ']' '=' expression3                       #ASSIGNMENT_ARRAY2D
    | NAME '[' expression1 DIMSEP expression2 ']' compoundOperator '=' expression3      #ASSIGNMENT_COMPOUND_ARRAY2D
    | NAME '[' expression1 ']' '.' (NUMBER | NAME) '=' expression2                      #ASSIGNMENT_ARRAYBIT
    | NAME '[' expression1 DIMSEP expression2 ']' '.' (NUMBER | NAME) '=' expression3   #ASSIGNMENT_ARRAYBIT2D
    ;

compoundOperator : '+' | '-' | '*' | '/' | '%' | '&' | '|' | '^' ;

increment
    : NAME ('++' | '--')                                                #VAR_POST_INCREMENT
    | NAME '[' expression1 ']' ('++' | '--')                            #ARRAY_POST_INCREMENT
    | NAME '[' expression1 DIMSEP expression2 ']' ('++' | '--')         #ARRAY2D_POST_INCREMENT
    | ('++' | '--') NAME                                                #VAR_PRE_INCREMENT
    | ('++' | '--') NAME '[' expression1 ']'                            #ARRAY_PRE_INCREMENT
    | ('++' | '--') NAME '[' expression1 DIMSEP expression2 ']'         #ARRAY2D_PRE_INCREMENT
    ;

functionCall : NAME '(' (functionParameter (',' functionParameter)*)? ')' #FUNCTION ;
functionParameter : expression1 #FUNCTION_PARAMETER ;

// ---- Expressions ----
// Operands emit their code first; each operator, labelled with its right operand, emits its
// instruction on exit. One rule a precedence level keeps the operators of a level left-associative.
expression1 : expression #EXPRESSION1 ;
expression2 : expression #EXPRESSION2 ;
expression3 : expression #EXPRESSION3 ;

expression : andExpression orOperation* ;
orOperation : '||' andExpression #OR_EXPRESSION ;
andExpression : binOrExpression andOperation* ;
andOperation : '&&' binOrExpression #AND_EXPRESSION ;
binOrExpression : binExorExpression binOrOperation* ;
binOrOperation : '|' binExorExpression #BINOR_EXPRESSION ;
binExorExpression : binAndExpression binExorOperation* ;
binExorOperation : '^' binAndExpression #BINEXOR_EXPRESSION ;
binAndExpression : equalityExpression binAndOperation* ;
binAndOperation : '&' equalityExpression #BINAND_EXPRESSION ;
equalityExpression : compareExpression equalityOperation* ;
equalityOperation
    : '==' compareExpression    #EQ_EXPRESSION
    | '!=' compareExpression    #NEQ_EXPRESSION
    ;
compareExpression : addExpression compareOperation* ;
compareOperation
    : '<' addExpression         #COMPARE_LT_EXPRESSION
    | '>' addExpression         #COMPARE_GT_EXPRESSION
    | '<=' addExpression        #COMPARE_LTE_EXPRESSION
    | '>=' addExpression        #COMPARE_GTE_EXPRESSION
    ;
addExpression : multExpression addOperation* ;
addOperation
    : '+' multExpression        #ADD_EXPRESSION
    | '-' multExpression        #SUB_EXPRESSION
    ;
multExpression : unaryExpression multOperation* ;
multOperation
    : '*' unaryExpression       #MULT_EXPRESSION
    | '/' unaryExpression       #DIV_EXPRESSION
    | '%' unaryExpression       #MOD_EXPRESSION
    ;

unaryExpression
    : '!' unaryExpression                                               #UNARY_NOT_EXPRESSION
    | '~' unaryExpression                                               #UNARY_NEG_EXPRESSION
    | numberLiteral                                                     #LITERAL_EXPRESSION
    | '-' unaryExpression                                               #UNARY_MINUS_EXPRESSION
    | '(' expression ')'                                                #PARENTHESIS_EXPRESSION
    | functionCall                                                      #FUNCTION_EXPRESSION
    | increment                                                         #VALUE_EXPRESSION_INCREMENT
    | NAME '[' expression1 DIMSEP expression2 ']' '.' (NUMBER | NAME)   #VALUE_EXPRESSION_ARRAYBIT2D
    | NAME '[' expression1 ']' '.' (NUMBER | NAME)                      #VALUE_EXPRESSION_ARRAYBIT
    | NAME '[' expression1 DIMSEP expression2 ']'                       #VALUE_EXPRESSION_ARRAY2D
    | NAME '[' expression1 ']'                                          #VALUE_EXPRESSION_ARRAY
    | NAME '.' (NUMBER | NAME)                                          #VALUE_EXPRESSION_VARBIT
    | NAME                                                              #VALUE_EXPRESSION_VAR
    ;

// ---- Tokens ----
// The separator of the two indexes of a 2D array: m[1][2].
DIMSEP : ']' [ \t]* '[' ;
NUMBER : '0x' [0-9a-fA-F]+ | [0-9]+ ('.' [0-9]+)? ;
NAME : [a-zA-Z_] [a-zA-Z_0-9]* ;
// The quotes are dropped, so a slave's address reaches the listener as plain text.
STRING : '"' ~["\r\n]* '"' { Text = Text.Substring(1, Text.Length - 2); } ;
LINE_COMMENT : '//' ~[\r\n]* -> skip ;
BLOCK_COMMENT : '/*' .*? '*/' -> skip ;
WHITESPACE : [ \t\r\n]+ -> skip ;
