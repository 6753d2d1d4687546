/*
 * Walks an ANTLR parse tree of the scripting language and turns it into a list of stack-machine
 * instructions, along with tables of variables, constants, slaves, queries, and named and calendar
 * variables. Each Enter or Exit handler either records a declaration or appends code. Expression
 * code is staged in per-nesting-level buffers, which the enclosing statement handler copies out
 * and releases, so operands come out in postfix order. Jumps are emitted without a target and
 * patched later through stacks of instruction indices, and the targets are byte offsets taken from
 * the running assembly length. EnterProgram resets all state; ExitProgram appends END, sizes the
 * local-variable pool for main code and each task, and hands the results to FormMain's shared
 * configuration. Errors never stop the walk; they only add rows to the result grid.
 */
using Antlr4.Runtime;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using ScintillaNET;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Configuracion
{
    public class valvarioCListener : valvarioCBaseListener
    {
        /// <summary>
        /// Set only at the end of ExitProgram, from VariablesMemoryUsePercentage, so it reflects
        /// the last finished walk. It stays within 0 to 100 because AddVariable refuses to go past
        /// 2000 registers.
        /// </summary>
        public int variablesMemoryUsePercentage;
        /// <summary>
        /// True between the enter and exit of an alias declaration. The array size handlers run as
        /// its children, and while this is set they accept 0, because in an alias the brackets hold
        /// an element index such as v[0] rather than a size.
        /// </summary>
        private bool _compilingAlias;
        /// <summary>
        /// Set by EnterVALUE_EXPRESSION_INCREMENT and cleared by its exit. Increment handlers below
        /// that rule exit first and see it set, so they add the CP, FLIP or LDI steps that leave
        /// the old or new value on the stack. As plain statements the same handlers leave the stack
        /// as they found it.
        /// </summary>
        private bool _compilingIncrementExpression;
        /// <summary>
        /// True while an EXPRESSION3 node is being walked. Its single buffer does not nest, and the
        /// 2D assignment handlers read it as the value to store, because buffers 1 and 2 then hold
        /// the row and the column.
        /// </summary>
        private bool _compilingExpresion3;
        /// <summary>
        /// Index of the innermost expression-1 buffer, or -1 when none is open. EnterEXPRESSION1
        /// raises it, but ExitEXPRESSION1 does not lower it; the handler that consumes the finished
        /// code lowers it through RemoveLastExpression1. Between those two points the level holds a
        /// finished expression that has not yet been claimed.
        /// </summary>
        private int _expression1NestingLevel;
        /// <summary>
        /// Same scheme for expression-2 buffers. They hold the second operand slot of a rule, such
        /// as the value in a 1D array assignment or the column in a 2D index.
        /// </summary>
        private int _expression2NestingLevel;
        /// <summary>
        /// While this is set, every global declaration handler reports
        /// Script_assignment_after_declarations instead of declaring. EnterProgram sets it to false
        /// at the start of each walk.
        /// </summary>
        private bool _finishedDeclarations;
        /// <summary>
        /// Set by EnterCONSTDEC_NUMBER together with _constantName. The next ExitNUMBER_EXPRESSION
        /// or ExitNEGATIVE_NUMBER_EXPRESSION stores its text as that constant instead of emitting a
        /// load, then clears the flag, so only the first number after the declaration is affected.
        /// </summary>
        private bool _constantDeclaration;
        private string _constantName;
        /// <summary>
        /// Set by EnterFUNCTION for log, report, log_on_change and report_on_change, and cleared in
        /// ExitFUNCTION. While it is set, telemetry and attribute variables passed as arguments
        /// push their register address with LDL instead of loading their value, and other variables
        /// are rejected.
        /// </summary>
        private bool _compilingLogReport;
        /// <summary>
        /// These two flags are set while a 1D or 2D indexed read is being walked.
        /// ExitVALUE_EXPRESSION_VAR tests them, so a plain variable used inside the index still
        /// loads its value even within a log or report call. The indexed handlers clear them on
        /// exit.
        /// </summary>
        private bool _compilingValueExpressionArray;
        private bool _compilingValueExpressionArray2D;
        /// <summary>
        /// Index of the innermost call being compiled, into _compiledFunctionParameters and
        /// _numberCompiledParameters; -1 outside any call. EnterFUNCTION raises it for a known
        /// function and ExitFUNCTION lowers it, so a call inside an argument, as in pow(abs(x), 2),
        /// is compiled one depth deeper.
        /// </summary>
        private int _functionNestingLevel;
        /// <summary>
        /// True from the end of a for condition to the end of its update clause. During that span
        /// AddInstructionExpression and AddAssignmentInstructionsRange write into
        /// _instructionsForUpdate, so the update code can be placed after the loop body rather than
        /// where it appears in the source.
        /// </summary>
        private bool _compilingForUpdate;
        /// <summary>
        /// Type byte of the declaration being compiled, built by the STORAGE, CLASS_DEF and
        /// TYPE_DEF handlers. Bits 0x03 hold the class (1 telemetry, 2 attribute, 3 shared), 0x0C
        /// with both bits set means calendar, 0x70 holds the numeric type and 0x80 means static.
        /// For example, static telemetry float gives 0xC1. CompileQuery later adds 0x04 or 0x08 to
        /// a query variable's own copy.
        /// </summary>
        private byte _varType;
        /// <summary>
        /// Element count of the declaration being compiled, 1 for scalars. Array handlers copy it
        /// from _arrayColumns or _arrayPosition.
        /// </summary>
        private byte _varLength;
        /// <summary>
        /// Written by the array size handlers that run as children of a declaration or an indexed
        /// alias. A 1D size n sets _arrayPosition and _arrayColumns to n and _arrayRows to 1; a 2D
        /// size sets only _arrayRows and _arrayColumns. Declarations read these on exit, so the
        /// values come from the most recent size handler that stored them.
        /// </summary>
        private byte _arrayPosition;
        private byte _arrayRows;
        private byte _arrayColumns;
        /// <summary>
        /// Lowercased interface name of the most recent slave declaration. It is set even when that
        /// slave is then rejected. CompileQuery checks each query type against it, while the query
        /// itself binds to the last slave that was actually added.
        /// </summary>
        private string _slaveiface;
        /// <summary>
        /// User and system constants of this walk. IsNameReserved keeps names unique across
        /// constants, variables and functions, so a constant never shares a name with a variable.
        /// </summary>
        public List<Constant> constants = new List<Constant>();
        public static List<Variable> system_variables = new List<Variable>();
        /// <summary>
        /// Parameters and locals of the function being declared, in declaration order with
        /// parameters first. It is cleared when a declaration starts and again when it ends, so
        /// locals of one function never reach the next.
        /// </summary>
        private List<Variable> _localVariables = new List<Variable>();

        /// <summary>
        /// Globals and aliases in declaration order. GetFirstFreeAddress scans this list for each
        /// new variable, so memory is handed out in source order; aliases are skipped there and
        /// take no memory.
        /// </summary>
        public List<Variable> general_variables = new List<Variable>();
        /// <summary>
        /// Built-ins from UpdateFunctions, followed by user functions appended by EnterFUNCDEC in
        /// source order. Calls resolve by linear search, and EnterFUNCDEC rejects a name that is
        /// already present, so every entry's name is unique.
        /// </summary>
        public List<Function> functions = new List<Function>();
        /// <summary>
        /// slaves, queries, named and calendar are handed by reference to
        /// FormMain.configuration.script at the end of ExitProgram. A query's slave_index is a
        /// position in slaves, fixed when the query is compiled.
        /// </summary>
        public List<Slave> slaves = new List<Slave>();
        public List<Query> queries = new List<Query>();
        public List<NamedVariable> named = new List<NamedVariable>();
        public List<CalendarVariable> calendar = new List<CalendarVariable>();
        /// <summary>
        /// The program being built, in emission order. Every append goes through AddInstruction or
        /// AddInstructionsRange, which keep _assembly_length equal to the byte size of this list.
        /// Jump targets are such byte sizes, while patching uses indices into this list.
        /// </summary>
        private List<Instruction> _instructionsGlobal = new List<Instruction>();
        /// <summary>
        /// One instruction list and one active flag per nesting level, with index 0 as the
        /// outermost. Lists are kept after use and cleared when a later expression enters the same
        /// level, so each depth is allocated at most once per walk.
        /// </summary>
        private List<List<Instruction>> _instructionsExp1;
        private List<bool> _compilingExpresion1;
        private List<List<Instruction>> _instructionsExp2;
        private List<bool> _compilingExpresion2;
        /// <summary>
        /// Update-clause code of the innermost for loop. ExitFOR_EXPRESSION replaces it with a new
        /// list, ExitFOR_UPDATE parks it on _forUpdateInstructions, and ExitFOR_THEN_STATEMENT
        /// appends it after the body.
        /// </summary>
        private List<Instruction> _instructionsForUpdate;
        /// <summary>
        /// The expression-3 buffer. EnterEXPRESSION3 clears it, and its consumers read it without
        /// clearing it.
        /// </summary>
        private List<Instruction> _instructionsExp3 = new List<Instruction>();
        /// <summary>
        /// Argument code per call depth: one instruction list per compiled argument, in source
        /// order. The count of arguments stored so far is kept in _numberCompiledParameters at the
        /// same index.
        /// </summary>
        private List<List<List<Instruction>>> _compiledFunctionParameters = new List<List<List<Instruction>>>();
        private List<int> _numberCompiledParameters = new List<int>();

        // Instructions indexes for jumps
        private Stack<int> _jumpsIf = new Stack<int>();
        /// <summary>
        /// Together with _jumpsIf above, _jumpsElse, _jumpsWhileToEnd and _jumpsForConditionIndex
        /// hold instruction indices of jumps that still need a target. _jumpsWhileStart and
        /// _jumpsForStart instead hold byte offsets that are themselves targets. Each statement
        /// pushes when it opens and pops when it closes, so nested statements pair up correctly.
        /// </summary>
        private Stack<int> _jumpsElse = new Stack<int>();
        private Stack<int> _jumpsWhileStart = new Stack<int>();
        private Stack<int> _jumpsWhileToEnd = new Stack<int>();
        private Stack<int> _jumpsForStart = new Stack<int>();
        private Stack<int> _jumpsForConditionIndex = new Stack<int>();
        /// <summary>
        /// One parked update list per open for loop, so a for inside another loop's body does not
        /// overwrite the outer loop's update code.
        /// </summary>
        private Stack<List<Instruction>> _forUpdateInstructions = new Stack<List<Instruction>>();

        // Dropdown user grid to add warnings or errors
        private DataGridView _grid_result;

        // To add Keywords Highlighting Scintilla
        private Scintilla _text_code;

        // Tasks related
        private int _current_task = -1;
        /// <summary>
        /// Number of tasks opened so far in this walk; the next task gets this count as its number.
        /// </summary>
        private int _task_count;
        /// <summary>
        /// Index in _instructionsGlobal of the open task's TASK instruction. ExitTASK_STATEMENT
        /// patches it with the task's end offset.
        /// </summary>
        private int _task_start;
        /// <summary>
        /// Byte offset where the most recent known call began, set in EnterFUNCTION. ExitFUNCTION
        /// uses it as the target of the JMPCN that repeats wait outside tasks.
        /// </summary>
        private int _function_start;

        // Last defined function
        private Function _lastFunction;
        /// <summary>
        /// True between EnterFUNCDEC and ExitFUNCDEC of an accepted declaration. While it is set,
        /// declarations become locals, name lookups search locals first, call-graph edges go to the
        /// function being declared, and delay and wait yield.
        /// </summary>
        private bool _in_func_dec;
        /// <summary>
        /// Instruction indices of the skip-over JMP and of the ALLOC placeholder of the function
        /// being declared. Both are patched once the body has been walked.
        /// </summary>
        private int _funcDec_jmp_index;
        private int _funcDec_alloc_index;
        /// <summary>
        /// Used only in the listing text of the function's RETURNF and ALLOC instructions.
        /// </summary>
        private string _funcDec_name;
        /// <summary>
        /// Set by any return with a value in the body. ExitFUNCDEC copies it into the function,
        /// where it tells call statements to POP the result.
        /// </summary>
        private bool _funcDec_has_return;
        /// <summary>
        /// The Function entry of the declaration in progress. Its parameter count, call-graph
        /// edges, return flag and slot count are written into it.
        /// </summary>
        private Function _funcDec_userFunc;
        /// <summary>
        /// Parallel lists indexed by task number: the index of each TASK instruction, and the user
        /// functions that task calls directly. ExitProgram walks both to place each task's pool.
        /// </summary>
        private List<int> _task_instruction_indices = new List<int>();
        private List<HashSet<string>> _task_callees = new List<HashSet<string>>();
        /// <summary>
        /// User functions called directly from main code. The deepest chain among them sets
        /// maxBase, the slot where the first task pool begins.
        /// </summary>
        private HashSet<string> _main_callees = new HashSet<string>();
        /// <summary>
        /// Next free local slot of the function being declared. EnterFUNCDEC starts it at 1, and
        /// each local advances it by its register count, so after the body it equals the ALLOC
        /// size.
        /// </summary>
        private int _localSlotCounter;

        // Assembly data
        private int _assembly_length;

        /// <summary>
        /// Keeps only the result grid for error rows and the editor whose keyword list
        /// UpdateKeywords replaces. Tables, buffers and counters are reset by EnterProgram at the
        /// start of every walk.
        /// </summary>
        public valvarioCListener(DataGridView grid_result, Scintilla text_code)
        {
            _text_code = text_code;
            _grid_result = grid_result;
            _varType = 0x00;
            _varLength = 1;
            _assembly_length = 0;
        }

        /// <summary>
        /// Appends one instruction and advances the byte count by its length. Jump targets are read
        /// from this count, so an instruction added to _instructionsGlobal any other way would
        /// shift every later target without the count reflecting it.
        /// </summary>
        private void AddInstruction(Instruction instruction)
        {
            _instructionsGlobal.Add(instruction);
            _assembly_length += instruction.length;
        }

        /// <summary>
        /// Range form of AddInstruction. Lengths are summed one by one, so an LDL followed by an
        /// LDH counts the bytes of both.
        /// </summary>
        private void AddInstructionsRange(List<Instruction> instructions)
        {
            _instructionsGlobal.AddRange(instructions);
            foreach (Instruction instruction in instructions)
            {
                _assembly_length += instruction.length;
            }
        }

        // For subasignment in for-loop
        private void AddAssignmentInstructionsRange(List<Instruction> instructions)
        {
            // Assignments bypass the expression buffers and go straight to the program. Inside a
            // for update they must run after the body, so there they are diverted like the
            // update's expression code.
            if (_compilingForUpdate)
            {
                _instructionsForUpdate.AddRange(instructions);
            }
            else
            {
                AddInstructionsRange(instructions);
            }
        }

        /// <summary>
        /// Expression code goes to the innermost active buffer, checked in this order: expression 1
        /// at the current nesting level, expression 2, expression 3, the for-loop update, and
        /// finally the program itself.
        /// </summary>
        private void AddInstructionExpression(List<Instruction> instructions)
        {
            // Both the level and its flag must be live. After ExitEXPRESSION1 a level stays raised
            // but inactive until it is consumed, so new code falls through to the next candidate
            // instead of joining a finished expression. For example, in a[i + 1] the load of i and
            // the ADD go to the index buffer, and the LDI built from that buffer goes to the
            // enclosing one.
            if ((_expression1NestingLevel >= 0) && _compilingExpresion1[_expression1NestingLevel])
                _instructionsExp1[_expression1NestingLevel].AddRange(instructions);
            else if ((_expression2NestingLevel >= 0) && _compilingExpresion2[_expression2NestingLevel])
                _instructionsExp2[_expression2NestingLevel].AddRange(instructions);
            else if (_compilingExpresion3)
                _instructionsExp3.AddRange(instructions);
            else if (_compilingForUpdate)
                _instructionsForUpdate.AddRange(instructions);
            else
                AddInstructionsRange(instructions);
        }

        /// <summary>
        /// Empties the current expression-1 buffer and drops one nesting level. Callers must copy
        /// the buffer first, because Clear also empties the list they read from.
        /// </summary>
        private void RemoveLastExpression1()
        {
            // Only the contents are cleared; the list object stays at this depth and is reused by
            // the next expression that enters it.
            _instructionsExp1[_expression1NestingLevel].Clear();
            _expression1NestingLevel--;
        }

        /// <summary>
        /// Expression-2 counterpart of RemoveLastExpression1, with the same rule of copying before
        /// release.
        /// </summary>
        private void RemoveLastExpression2()
        {
            _instructionsExp2[_expression2NestingLevel].Clear();
            _expression2NestingLevel--;
        }

        /// <summary>
        /// Index of the newest instruction, or -1 on an empty program. Jump emitters read it right
        /// after appending a jump, so they can patch that jump once its target is known.
        /// </summary>
        private int GetLastInstructionNumber()
        {
            return _instructionsGlobal.Count - 1;
        }

        #region Instructions
        // LDL_S
        // LD_S
        // ST_S

        // LDL
        // LD
        // ST
        // STI
        // STNI
        public List<Instruction> CompileLiteral(string value, int line_number)
        {
            List<Instruction> list = new List<Instruction>();

            // A nameless Constant serves only to parse the text. Its type is NULL when the text is
            // not a number; otherwise its value holds the bits that are split into two halves
            // below.
            Constant constant = new Constant("", value);
            if (constant.type == Constant.Tipo.NULL)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_invalid_number, value), line_number);
                // On bad text the list is empty. An error row is added but the walk goes on, so
                // the surrounding code is built without this operand.
                return list;
            }

            // A 32-bit constant is split into two 16-bit halves. For example, 70000 (0x11170)
            // gives lower 0x1170 = 4464 and upper 1, so LDL 4464 is followed by LDH 1.
            uint value_lower = constant.value & 0xFFFF;
            uint value_upper = (constant.value & 0xFFFF0000) >> 16;

            // The first load's opcode follows the literal's class: LDLF for FLOAT, LDLS for SHORT
            // and LDL otherwise. The upper half, when present, always uses LDH.
            if (constant.type == Constant.Tipo.FLOAT)
            {
                list.Add(new Instruction((byte)Instruction.Opcodes.LDLF, ""));
                list[list.Count - 1].InstructionConstant(value_lower, "LDLF " + value_lower.ToString());
            }
            else if (constant.type == Constant.Tipo.SHORT)
            {
                list.Add(new Instruction((byte)Instruction.Opcodes.LDLS, ""));
                list[list.Count - 1].InstructionConstant(value_lower, "LDLS " + value_lower.ToString());
            }
            else
            {
                list.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                list[list.Count - 1].InstructionConstant(value_lower, "LDL " + value_lower.ToString());
            }

            // LDH is emitted only when the upper half is non-zero, so values that fit in 16 bits
            // take a single load instruction.
            if (value_upper != 0)
            {
                list.Add(new Instruction((byte)Instruction.Opcodes.LDH, ""));
                list[list.Count - 1].InstructionConstant(value_upper, "LDH " + value_upper.ToString());
            }

            return list;
        }

        public List<Instruction> CompileLiteral(string value, Variable var, int line_number)
        {
            List<Instruction> list = new List<Instruction>();

            Constant constant = new Constant("", value);
            if (constant.type == Constant.Tipo.NULL)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_invalid_number, value), line_number);
                return list;
            }

            // The checks below match the literal's parsed type against the target variable: float
            // variables accept only float literals, signed integers accept SHORT or UINT literals,
            // and unsigned ones only UINT. Any mismatch is reported, and an empty list is
            // returned.
            if (var.Is_float && (constant.type != Constant.Tipo.FLOAT))
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_invalid_number, value), line_number);
                return list;
            }

            if ((var.Is_int || var.Is_long || var.Is_uint || var.Is_ulong) && (constant.type != Constant.Tipo.SHORT && constant.type != Constant.Tipo.UINT))
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_invalid_number, value), line_number);
                return list;
            }

            // A SHORT literal passes the integer check above but is stopped here for uint and
            // ulong targets, so only UINT literals reach them.
            if ((var.Is_uint || var.Is_ulong) && (constant.type != Constant.Tipo.UINT))
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_invalid_number, value), line_number);
                return list;
            }

            uint value_lower = constant.value & 0xFFFF;
            uint value_upper = (constant.value & 0xFFFF0000) >> 16;

            // From here on the encoding matches the single-target overload: one low-half load
            // chosen by class, plus LDH when the upper half is not zero.
            if (constant.type == Constant.Tipo.FLOAT)
            {
                list.Add(new Instruction((byte)Instruction.Opcodes.LDLF, ""));
                list[list.Count - 1].InstructionConstant(value_lower, "LDLF " + value_lower.ToString());
            }
            else if (constant.type == Constant.Tipo.SHORT)
            {
                list.Add(new Instruction((byte)Instruction.Opcodes.LDLS, ""));
                list[list.Count - 1].InstructionConstant(value_lower, "LDLS " + value_lower.ToString());
            }
            else
            {
                list.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                list[list.Count - 1].InstructionConstant(value_lower, "LDL " + value_lower.ToString());
            }

            if (value_upper != 0)
            {
                list.Add(new Instruction((byte)Instruction.Opcodes.LDH, ""));
                list[list.Count - 1].InstructionConstant(value_upper, "LDH " + value_upper.ToString());
            }

            return list;
        }

        /// <summary>
        /// Creates the variable that receives the query result, then records the query for the most
        /// recently declared slave.
        /// </summary>
        private void CompileQuery(string _varName, byte _varType, byte _length, string[] queryParams, int line)
        {
            string errorCheck;

            // AddVariable picks the register address the query will read or write, and reports its
            // own failures, such as a reserved name, full memory or too many named variables. On
            // any of those the query is dropped and no variable exists for it.
            errorCheck = AddVariable(_varName, _varType, _length);
            if (errorCheck != null)
            {
                AddErrorToGrid(errorCheck, line);
                return;
            }
            // AddVariable appends on success, so the last entry is the variable just declared.
            // From here on, any failure leaves that variable declared while the query is dropped.
            Variable var = general_variables[general_variables.Count - 1];

            try
            {
                // queryParams is the query text split at commas. The first item is the query type,
                // compared in lower case so COILS and coils are the same; the items after it
                // depend on the type.
                string queryType = queryParams[0];
                queryType = queryType.ToLower();

                // At most 200 queries are allowed. The variable is added before this check, so a
                // rejected query still keeps its variable.
                if (queries.Count == 200)
                {
                    AddErrorToGrid(string.Format(Properties.Resources.Script_too_many_queries, 200), line);
                    return;
                }

                // Conditions to fail safety compile
                if (queryType != "coils" && queryType != "holding_registers" && queryType != "inputs" && queryType != "input_registers" && _slaveiface.Contains("modbus"))
                {
                    // A modbus slave accepts only the four register block types, so an efento
                    // query on a modbus slave, for example, is reported here.
                    AddErrorToGrid(string.Format(Properties.Resources.Script_wrong_query_for_modbus_slave, 200), line);
                    return;
                }

                // With the checks before and after it, every slave interface is paired with its
                // query types: gavin slaves take fuellevel, ble slaves efento, and sdi12 slaves
                // sdi12. The branches below can therefore rely on the slave type.
                if (queryType != "fuellevel" && _slaveiface.Contains("gavin"))
                {
                    AddErrorToGrid(string.Format(Properties.Resources.Script_wrong_slave_definition, 200), line);
                    return;
                }

                if (queryType != "efento" && _slaveiface == "ble")
                {
                    AddErrorToGrid(string.Format(Properties.Resources.Script_wrong_slave_definition, 200), line);
                    return;
                }

                if (queryType != "sdi12" && _slaveiface.Contains("sdi12"))
                {
                    AddErrorToGrid(string.Format(Properties.Resources.Script_wrong_slave_definition, 200), line);
                    return;
                }

                // Fail safety config up

                Query query = new Query();
                // The query refers to the last slave added. With no slave declared, either the
                // interface checks above or Convert.ToByte of -1 throws, and the catch reports a
                // wrong query definition.
                query.slave_index = Convert.ToByte(slaves.Count - 1);

                if ((queryType == "coils") || (queryType == "holding_registers"))
                {
                    // Block numbers set below: coils 0, inputs 1, input registers 2, holding
                    // registers 3 and efento 4. sdi12 and fuellevel also use 0.
                    if (queryType == "coils") query.block = 0;
                    else if (queryType == "holding_registers") query.block = 3;

                    // The second item is the register offset inside the block. Text that is not a
                    // whole number from 0 to 65535 makes Convert throw, which ends in the catch.
                    query.offset = Convert.ToUInt16(queryParams[1]);

                    // The third item is the direction, r or w in any case. It sets the read or
                    // write bit on the variable, and only these two register blocks can be
                    // written.
                    string queryRW = queryParams[2];
                    queryRW = queryRW.ToLower();

                    // Bit 0x04 marks a variable that is read from the slave and bit 0x08 one that
                    // is written to it. Input blocks are always read-only.
                    if (queryRW == "r")
                        var.var_type |= 0x04;
                    else if (queryRW == "w")
                        var.var_type |= 0x08;
                    else
                    {
                        AddErrorToGrid(Properties.Resources.Script_wrong_query_rwrw, line);
                        return;
                    }
                }
                else if ((queryType == "inputs") || (queryType == "input_registers"))
                {
                    if (queryType == "inputs") query.block = 1;
                    else if (queryType == "input_registers") query.block = 2;

                    query.offset = Convert.ToUInt16(queryParams[1]);

                    var.var_type |= 0x04;
                }
                else if (queryType == "efento")
                {
                    query.block = 4;

                    // For efento queries the second item names the measurement. Each name sets a
                    // fixed offset (temperature 1, humidity 2, pressure 3, onoff 5, iaq 6) and
                    // requires a variable type: float for temperature and pressure, uint for the
                    // others.
                    string typeMeasure = queryParams[1];
                    typeMeasure = typeMeasure.ToLower();

                    if (typeMeasure == "temperature")
                    {
                        query.offset = 1;
                        if (!var.Is_float)
                        {
                            AddErrorToGrid(Properties.Resources.Script_efento_temperature_float, line);
                            return;
                        }
                    }
                    else if (typeMeasure == "humidity")
                    {
                        query.offset = 2;
                        if (!var.Is_uint)
                        {
                            AddErrorToGrid(Properties.Resources.Script_efento_humidity_uint, line);
                            return;
                        }
                    }
                    else if (typeMeasure == "pressure")
                    {
                        query.offset = 3;
                        if (!var.Is_float)
                        {
                            AddErrorToGrid(Properties.Resources.Sciprt_efento_pressure_float, line);
                            return;
                        }
                    }
                    else if (typeMeasure == "iaq")
                    {
                        query.offset = 6;
                        if (!var.Is_uint)
                        {
                            AddErrorToGrid(Properties.Resources.Script_efento_aiq_uint, line);
                            return;
                        }
                    }
                    else if (typeMeasure == "onoff")
                    {
                        query.offset = 5;
                        if (!var.Is_uint)
                        {
                            AddErrorToGrid(Properties.Resources.Script_efento_onoff_uint, line);
                            return;
                        }
                    }
                    else
                    {
                        AddErrorToGrid(Properties.Resources.Script_wrong_efento_query, line);
                        return;
                    }

                    // Efento values only get the read bit, like the input blocks.
                    var.var_type |= 0x04;
                }
                else if (queryType == "sdi12")
                {
                    // An sdi12 query needs a float variable, and its second item becomes the
                    // offset inside block 0.
                    if (!var.Is_float)
                    {
                        AddErrorToGrid(Properties.Resources.Script_wrong_type_sdi12_query, line);
                        return;
                    }

                    query.block = 0;
                    query.offset = Convert.ToUInt16(queryParams[1]);

                    var.var_type |= 0x04;
                }
                else if (queryType == "fuellevel")
                {
                    // A fuellevel query needs a float variable and reads no further items. Block 0
                    // is set, and the offset is left as the new Query object holds it.
                    if (!var.Is_float)
                    {
                        AddErrorToGrid(Properties.Resources.Script_wrong_type_gavin_query, line);
                        return;
                    }

                    query.block = 0;

                    var.var_type |= 0x04;
                }

                // Copied after the read or write bit was set, so the query carries the same type
                // byte as its variable, along with the variable's register address.
                query.var_type = var.var_type;
                query.address = (ushort)var.address;
                // The query length is in registers. For example, 5 floats give 10.
                query.length = (byte)(var.length * var.Size_in_registers);

                // Only a query that passed every check reaches the list; each early return above
                // leaves queries unchanged.
                queries.Add(query);
            }
            catch
            {
                // Any exception while reading the items, such as a missing item or an out-of-range
                // number, is reported here as one generic message.
                AddErrorToGrid(Properties.Resources.Script_wrong_query_definition, line);
                return;
            }
        }

        /// <summary>
        /// Rows are added only while the UI is being updated. A line number of -1 adds the message
        /// without a line.
        /// </summary>
        public void AddErrorToGrid(string information, int line_number)
        {
            // Try to get description of the error in Scripting Language resources
            if (FormMain.dlgScript._compile_updating_ui)
            {
                // The row takes its cells from the grid's column template: cell 0 gets the message
                // and cell 1 the line number as text.
                DataGridViewRow dataGridViewRow = new DataGridViewRow();
                dataGridViewRow.CreateCells(_grid_result);
                dataGridViewRow.Cells[0].Value = information;
                if (line_number != -1) // If -1, don't put a line error. Add line error. Is raised in exitting of the tree
                    dataGridViewRow.Cells[1].Value = line_number.ToString();

                _grid_result.Rows.Add(dataGridViewRow);
            }
        }
        #endregion

        #region Create Functions, System Variables, Add User Variables and Constants

        public void UpdateFunctions()
        {
            // The table is rebuilt from scratch, which also drops user functions registered by an
            // earlier walk. The arguments are the name, the signature text, the parameter count
            // (-1 for any number, but at least one), the function index, and a per-program call
            // limit (-1 for none).
            functions.Clear();

            functions.Add(new Function("delay", "delay(ulong time [ms])", 1, (uint)Instruction.FUNCIONES.DELAY, -1));
            functions.Add(new Function("delay_loop", "delay_loop(ulong time [ms])", 1, (uint)Instruction.FUNCIONES.DELAY_LOOP, -1));
            functions.Add(new Function("sleep", "sleep(ulong time [ms])", 1, (uint)Instruction.FUNCIONES.SLEEP, -1));
            functions.Add(new Function("reset", "reset()", 0, (uint)Instruction.FUNCIONES.RESET, -1));
            functions.Add(new Function("set_green_led", "set_green_led(LED_OFF / LED_ON / LED_BLINK_SLOW / LED_BLINK_FAST / LED_BLIP)", 1, (uint)Instruction.FUNCIONES.SET_GREEN_LED, -1));
            functions.Add(new Function("set_red_led", "set_red_led(LED_OFF / LED_ON / LED_BLINK_SLOW / LED_BLINK_FAST / LED_BLIP)", 1, (uint)Instruction.FUNCIONES.SET_RED_LED, -1));
            functions.Add(new Function("set_output", "set_output(uint output, uint value)", 2, (uint)Instruction.FUNCIONES.SET_OUTPUT, -1));
            functions.Add(new Function("get_output", "get_output(uint output)", 1, (uint)Instruction.FUNCIONES.GET_OUTPUT, -1));
            functions.Add(new Function("get_input", "get_input(uint input)", 1, (uint)Instruction.FUNCIONES.GET_INPUT, -1));
            functions.Add(new Function("set_power", "set_power(POWER_OFF / POWER_12V / POWER_24V)", 1, (uint)Instruction.FUNCIONES.SET_POWER, -1));
            // log and report take any number of arguments, and ExitFUNCTION pushes the actual
            // count after them.
            functions.Add(new Function("log", "log(telemetry/attribute, ...)", -1, (uint)Instruction.FUNCIONES.LOG, -1));
            functions.Add(new Function("report", "report(telemetry/attribute, ...)", -1, (uint)Instruction.FUNCIONES.REPORT, -1));
            functions.Add(new Function("set_timeout", "ulong set_timeout(ulong timeout [ms])", 1, (uint)Instruction.FUNCIONES.SET_TIMEOUT, -1));
            functions.Add(new Function("check_timeout", "bool check_timeout(ulong timer)", 1, (uint)Instruction.FUNCIONES.CHECK_TIMEOUT, -1));
            functions.Add(new Function("send_sms", "send_sms(uint phone_index, uint message_index, param)", 3, (uint)Instruction.FUNCIONES.SEND_SMS, -1));
            // flow and pid may be used 8 times per program, and filter, alarm and the on_change
            // functions 64 times. ExitFUNCTION numbers each call site and reports the first one
            // past the limit.
            functions.Add(new Function("flow", "float flow(bool input, float liters_per_pulse, ulong debounce [ms]", 3, (uint)Instruction.FUNCIONES.FLOW, 0x08));
            functions.Add(new Function("filter", "float filter(float input, uint size, uint average, ulong timeout [ms]))", 4, (uint)Instruction.FUNCIONES.FILTER, 0x40));
            functions.Add(new Function("wait", "wait(bool condition, ulong timeout [ms])", 2, (uint)Instruction.FUNCIONES.WAIT, -1));
            functions.Add(new Function("scale", "float scale(float value, float x0, float y0, float x1, float y1)", 5, (uint)Instruction.FUNCIONES.SCALE, -1));
            functions.Add(new Function("pid", "float pid(float value, float set_point, float kp, float ki, float kd, float minimum, float maximum)", 7, (uint)Instruction.FUNCIONES.PID, 0x08));
            functions.Add(new Function("alarm", "bool alarm(bool condition, ulong timeout_start [ms], ulong timeout_end [ms])", 3, (uint)Instruction.FUNCIONES.ALARM, 0x40));
            functions.Add(new Function("interval", "bool interval(ulong value, ulong start, ulong end)", 3, (uint)Instruction.FUNCIONES.INTERVAL, -1));
            functions.Add(new Function("pow", "float pow(float x, float y)", 2, (uint)Instruction.FUNCIONES.POW, -1));
            functions.Add(new Function("log_e", "float log_e(float x)", 1, (uint)Instruction.FUNCIONES.LOG_E, -1));
            functions.Add(new Function("log_10", "float log_10(float x)", 1, (uint)Instruction.FUNCIONES.LOG_10, -1));
            functions.Add(new Function("cos", "float cos(float x)", 1, (uint)Instruction.FUNCIONES.COS, -1));
            functions.Add(new Function("acos", "float acos(float x)", 1, (uint)Instruction.FUNCIONES.ACOS, -1));
            functions.Add(new Function("sin", "float sin(float x)", 1, (uint)Instruction.FUNCIONES.SIN, -1));
            functions.Add(new Function("asin", "float asin(float x)", 1, (uint)Instruction.FUNCIONES.ASIN, -1));
            functions.Add(new Function("tan", "float tan(float x)", 1, (uint)Instruction.FUNCIONES.TAN, -1));
            functions.Add(new Function("atan", "float atan(float x)", 1, (uint)Instruction.FUNCIONES.ATAN, -1));
            functions.Add(new Function("sqrt", "float sqrt(float x)", 1, (uint)Instruction.FUNCIONES.SQRT, -1));
            functions.Add(new Function("abs", "float abs(float x)", 1, (uint)Instruction.FUNCIONES.ABS, -1));
            functions.Add(new Function("sunrise", "ulong sunrise(uint day, uint month, uint year, float latitude, float longitude)", 5, (uint)Instruction.FUNCIONES.SUNRISE, -1));
            functions.Add(new Function("sunset", "ulong sunset(uint day, uint month, uint year, float latitude, float longitude)", 5, (uint)Instruction.FUNCIONES.SUNSET, -1));
            functions.Add(new Function("log_on_change", "log_on_change(telemetry/attribute)", 1, (uint)Instruction.FUNCIONES.LOG_ON_CHANGE, 0x40));
            functions.Add(new Function("report_on_change", "report_on_change(telemetry/attribute)", 1, (uint)Instruction.FUNCIONES.REPORT_ON_CHANGE, 0x40));
            functions.Add(new Function("debug", "debug(int x)", 1, (uint)Instruction.FUNCIONES.DEBUG, -1));
        }

        public void UpdateSystemVariables()  // Creates many Variables with the name and type of system registers for easy handling of system registers in expressions
        {
            // system_variables is static, so this list is shared by every listener instance.
            system_variables.Clear();

            // VAR_NAME                                    ADDRESS (LOWER+UPPER)   IS_READ_ONLY    VAR_TYPE

            system_variables.Add(new Variable("ain", 0x00, 0x08, true, 0x00));
            // The last column uses the type codes of EnterTYPE_DEF, so unix_ts_utc (0x30) is a
            // ulong, latitude (0x40) a float and calendar_events_count (0x10) a uint. Entries
            // marked true in the read-only column are rejected as assignment targets.
            system_variables.Add(new Variable("pulses", 0xCB8, 0x0E, false, 0x30));
            system_variables.Add(new Variable("hours", 0x00, 0x01, false, 0x00));
            system_variables.Add(new Variable("minutes", 0x01, 0x01, false, 0x00));
            system_variables.Add(new Variable("seconds", 0x02, 0x01, false, 0x00));
            system_variables.Add(new Variable("day", 0x03, 0x01, false, 0x00));
            system_variables.Add(new Variable("month", 0x04, 0x01, false, 0x00));
            system_variables.Add(new Variable("year", 0x05, 0x01, false, 0x00));
            system_variables.Add(new Variable("week_day", 0x36, 0x01, true, 0x00));
            system_variables.Add(new Variable("unix_ts_utc", 0x37, 0x01, true, 0x30));
            system_variables.Add(new Variable("unix_ts_local", 0x39, 0x01, true, 0x30));
            system_variables.Add(new Variable("sms_message", 0x1A, 0x01, false, 0x00));
            system_variables.Add(new Variable("sms_parameter", 0x43, 0x01, true, 0x40));
            system_variables.Add(new Variable("sms_phone", 0x45, 0x01, true, 0x00));
            system_variables.Add(new Variable("slave_error", 0x40, 0x01, true, 0x30));
            system_variables.Add(new Variable("modem_on", 0x1B, 0x01, false, 0x00));
            system_variables.Add(new Variable("modem_status", 0x15, 0x01, true, 0x00));
            system_variables.Add(new Variable("modem_signal", 0x2E, 0x01, true, 0x00));
            system_variables.Add(new Variable("wifi_status", 0x0E, 0x01, true, 0x00));
            system_variables.Add(new Variable("wifi_signal", 0x14, 0x01, true, 0x00));
            system_variables.Add(new Variable("mqtt_status", 0x46, 0x01, true, 0x00));
            system_variables.Add(new Variable("mqtt_pending_log", 0x3E, 0x01, true, 0x30));
            system_variables.Add(new Variable("time_synced", 0x47, 0x01, true, 0x00));
            system_variables.Add(new Variable("latitude", 0x4B, 0x01, true, 0x40));
            system_variables.Add(new Variable("longitude", 0x4D, 0x01, true, 0x40));
            system_variables.Add(new Variable("altitude", 0x4F, 0x01, true, 0x40));
            system_variables.Add(new Variable("speed", 0x51, 0x01, true, 0x40));
            system_variables.Add(new Variable("battery_percentage", 0x09, 0x01, true, 0x00));
            system_variables.Add(new Variable("battery_status", 0x0A, 0x01, true, 0x00));
            system_variables.Add(new Variable("battery_protection", 0x51, 0x01, false, 0x00));
            system_variables.Add(new Variable("internal_temperature", 0x49, 0x01, true, 0x40));
            system_variables.Add(new Variable("button", 0x3B, 0x01, true, 0x00));
            system_variables.Add(new Variable("calendar_events_count", 0x48, 0x01, true, 0x10));

            // LoRa
            system_variables.Add(new Variable("lora_on", 0x1B, 0x01, false, 0x00));
            // The LoRa entries use the same columns. All entries share one flat list, which
            // GetVariableFromName searches before the globals.
            system_variables.Add(new Variable("lora_status", 0x82, 0x01, true, 0x00));
            system_variables.Add(new Variable("lora_snr", 0x81, 0x01, true, 0x00));
            system_variables.Add(new Variable("lora_rssi", 0x80, 0x01, true, 0x00));

            // The keyword list is rebuilt here from the system variables and from whatever the
            // functions list holds at this moment.
            UpdateKeywords();
        }

        private void UpdateKeywords()
        {
            // Builds one space-separated word list and hands it to ScintillaNET as keyword set 0,
            // replacing the previous set. It covers system variables, function names, slave
            // interface and encoding names, and query type names.
            string temp_slaves = "";

            // Add system variables to text color
            foreach (Variable var in system_variables)
            {
                temp_slaves += " " + var.name;
            }

            // Add functions to text color
            foreach (Function function in functions)
            {
                temp_slaves += " " + function.name;
            }

            // Add slaves types
            temp_slaves += " modbus_rs485_ext1 modbus_rs485_ext2 gavin_rs485_ext1 gavin_rs485_ext2 ble modbus_tcp_lan modbus_tcp_modem sdi12_ext1 sdi12_ext2 big_endian little_endian";

            temp_slaves += " coils inputs input_registers holding_registers efento sdi12";

            // Set text tokens
            _text_code.SetKeywords(0, temp_slaves);
        }

        /// <summary>
        /// Integer division rounds down: 19 used registers show as 0 percent, and 1990 as 99.
        /// </summary>
        public int VariablesMemoryUsePercentage()
        {
            // Percentage of the 2000-register area. For example, a first free address of 500 gives
            // 25.
            return (GetFirstFreeAddress(general_variables) * 100) / 2000;
        }

        /// <summary>
        /// Returns one past the highest register used by any non-alias variable. Aliases share
        /// storage with their base, so they are skipped. An empty list returns 0.
        /// </summary>
        public int GetFirstFreeAddress(List<Variable> variable_list)
        {
            // Allocation only grows past the highest end, so gaps are never reused. For example, a
            // float at 0 (two registers) and an int at 2 give 3 as the next free address.
            int index = 0;
            foreach (Variable variable in variable_list)
            {
                if (!variable.is_alias)
                {
                    int temp_index = variable.address + variable.length * variable.Size_in_registers;
                    if (temp_index > index)
                        index = temp_index;
                }
            }
            return index;
        }



        public string AddVariable(string name, byte var_type, byte rows, byte columns)
        {
            // IsNameReserved checks variables, constants and functions, so a duplicate name is
            // reported before any memory is taken.
            string error_reserved = IsNameReserved(name);
            if (error_reserved != null)
                return error_reserved;

            // The size handlers cap 2D arrays at 10 by 10, so rows times columns fits in the byte
            // length field.
            int length = rows * columns;

            Variable new_var = new Variable
            {
                name = name,
                var_type = var_type,
                length = (byte)length,
                rows = rows,
                columns = columns,
                bit = -1,
                address = GetFirstFreeAddress(general_variables)
            };

            // Variable out of memory
            if (new_var.address + (new_var.length * new_var.Size_in_registers) > 2000)
                return Properties.Resources.Script_insufficient_variable_memory;


            // The Modbus view places variable registers at 1000 plus their internal address.
            new_var.modbus_address = 1000 + new_var.address;

            // Add named variable to the list (up to 50 vars)
            if (!new_var.is_alias && new_var.Is_named)
            {
                // For 2D arrays the name limit is 16 characters for telemetry, attribute and
                // shared variables and 13 for static ones, whatever the dimensions.
                if ((new_var.Is_telemetry) | (new_var.Is_attribute) | (new_var.Is_shared))
                {
                    // Must be less of 16 chars
                    if (name.Length > 16)
                        return Properties.Resources.Script_telemetry_variable_too_long;
                }
                if (new_var.Is_static)
                {
                    // Must be less of 13 chars
                    if (name.Length > 13)
                        return Properties.Resources.Script_static_variable_too_long;
                }

                // At most 50 named variables are allowed. The check runs before the variable is
                // stored, so a rejected variable takes no memory.
                if (named.Count >= 50)
                    return string.Format(Properties.Resources.Script_too_many_telemetry_variables, 50);

                // The named entry copies the new variable's address, type, size and name. It is
                // added before the variable itself, and only after every check, so a rejected name
                // leaves both lists unchanged.
                NamedVariable variable = new NamedVariable
                {
                    address = (ushort)new_var.address,
                    var_type = new_var.var_type,
                    length = new_var.length,
                    rows = new_var.rows,
                    columns = new_var.columns,
                    name = new_var.name
                };
                named.Add(variable);
            }

            general_variables.Add(new_var);

            return null;
        }

        public string AddVariable(string name, byte var_type, byte length)
        {
            string error_reserved = IsNameReserved(name);
            if (error_reserved != null)
                return error_reserved;

            // Unlike the 2D form, columns equals the length and rows is 1, which the assignment
            // and read handlers treat as a scalar or a 1D array.
            Variable new_var = new Variable
            {
                name = name,
                var_type = var_type,
                length = length,
                columns = length,
                rows = 1,
                bit = -1,
                address = GetFirstFreeAddress(general_variables),
            };

            // Variable out of memory
            if (new_var.address + (new_var.length * new_var.Size_in_registers) > 2000)
                return Properties.Resources.Script_insufficient_variable_memory;

            new_var.modbus_address = 1000 + new_var.address;

            // Add named variable to the list (up to 50 vars)
            if (!new_var.is_alias && new_var.Is_named)
            {
                if ((new_var.Is_telemetry) | (new_var.Is_attribute) | (new_var.Is_shared))
                {
                    // Must be less of 15 chars or 16 if not array
                    if (new_var.length == 1)
                    {
                        // The limit for telemetry, attribute and shared names drops as the length
                        // crosses 1, 10 and 100: 17, 16, 15 and 14 characters. A 20-element
                        // telemetry array, for example, allows names of up to 15 characters.
                        if (name.Length > 17)
                            return Properties.Resources.Script_telemetry_variable_too_long;
                    }
                    else if (new_var.length > 1 && new_var.length <= 10)
                    {
                        if (name.Length > 16)
                            return Properties.Resources.Script_telemetry_variable_too_long;
                    }
                    else if (new_var.length > 10 && new_var.length <= 100)
                    {
                        if (name.Length > 15)
                            return Properties.Resources.Script_telemetry_variable_too_long;
                    }

                    else if (new_var.length > 100)
                    {
                        if (name.Length > 14)
                            return Properties.Resources.Script_telemetry_variable_too_long;
                    }
                }
                if (new_var.Is_static)
                {
                    // Must be less of 13 chars or 15 if not array
                    if (new_var.length == 1)
                    {
                        // Static names step down the same way, two fewer characters in each band:
                        // 15, 14, 13 and 12.
                        if (name.Length > 15)
                            return Properties.Resources.Script_static_variable_too_long;
                    }
                    else if (new_var.length > 1 && new_var.length <= 10)
                    {
                        if (name.Length > 14)
                            return Properties.Resources.Script_static_variable_too_long;
                    }
                    else if (new_var.length > 10 && new_var.length <= 100)
                    {
                        if (name.Length > 13)
                            return Properties.Resources.Script_static_variable_too_long;
                    }
                    else if (new_var.length > 100)
                    {
                        if (name.Length > 12)
                            return Properties.Resources.Script_static_variable_too_long;
                    }
                }

                if (named.Count >= 50)
                    return string.Format(Properties.Resources.Script_too_many_telemetry_variables, 50);

                NamedVariable variable = new NamedVariable
                {
                    address = (ushort)new_var.address,
                    var_type = new_var.var_type,
                    length = new_var.length,
                    rows = new_var.rows,
                    columns = new_var.columns,
                    name = new_var.name
                };
                named.Add(variable);
            }

            // Add calendar variable to the list (up to 20 vars)
            if (!new_var.is_alias && new_var.Is_calendar)
            {
                // Must be less of 18 chars
                if (name.Length > 18)
                    return Properties.Resources.Script_calendar_variable_too_long;

                // A static calendar name is held to 15 characters, tighter than the general
                // calendar limit of 18.
                if (new_var.Is_static)
                {
                    // Must be less of 15 chars
                    if (name.Length > 15)
                        return Properties.Resources.Script_static_variable_too_long;
                }

                // Calendar variables are limited to 20 and are always stored with length 1.
                if (calendar.Count >= 20)
                    return string.Format(Properties.Resources.Script_too_many_telemetry_variables, 20);

                // The calendar entry starts with default_value 0. The initial value is emitted as
                // code by the declaration handler, not stored here.
                CalendarVariable variable = new CalendarVariable
                {
                    address = (ushort)new_var.address,
                    var_type = new_var.var_type,
                    length = 1,
                    default_value = 0,
                    name = new_var.name
                };
                calendar.Add(variable);
            }

            // The variable is appended last, after any named or calendar entry.
            general_variables.Add(new_var);

            return null;
        }

        /// <summary>
        /// Scalar shorthand for a one-element local.
        /// </summary>
        public string AddLocalVariable(string name, byte var_type) { return AddLocalVariable(name, var_type, 1); }

        public string AddLocalVariable(string name, byte var_type, byte length)
        {
            // While a function is open, GetVariableFromName also searches locals, so
            // IsNameReserved rejects a local that repeats a global, a system variable, a constant,
            // a function or another local.
            string error_reserved = IsNameReserved(name);
            if (error_reserved != null)
                return error_reserved;

            foreach (Variable lv in _localVariables)
            {
                if (lv.name == name)
                    return string.Format(Properties.Resources.Script_variable_with_same_name, name);
            }

            // Locals keep only the numeric type bits (0x70). Static, class and calendar flags are
            // dropped.
            byte local_type = (byte)(var_type & 0x70);

            // A local's address is its slot number from _localSlotCounter, and is_local makes
            // every Emit helper choose the _LOCAL opcode.
            Variable new_local = new Variable
            {
                name = name,
                var_type = local_type,
                length = length,
                columns = length,
                rows = 1,
                bit = -1,
                address = _localSlotCounter,
                is_local = true,
                system = false,
            };
            _localVariables.Add(new_local);
            // Each local advances the slot counter by its size. For example, a 4-element float
            // array takes 8 slots.
            _localSlotCounter += new_local.Size_in_registers * length;

            return null;
        }

        /// <summary>
        /// 2D form: the local takes rows times columns elements, so a 3 by 3 int array advances the
        /// slot counter by 9.
        /// </summary>
        public string AddLocalVariable(string name, byte var_type, byte rows, byte columns)
        {
            string error_reserved = IsNameReserved(name);
            if (error_reserved != null)
                return error_reserved;

            foreach (Variable lv in _localVariables)
            {
                if (lv.name == name)
                    return string.Format(Properties.Resources.Script_variable_with_same_name, name);
            }

            byte local_type = (byte)(var_type & 0x70);
            int length = rows * columns;

            Variable new_local = new Variable
            {
                name = name,
                var_type = local_type,
                length = (byte)length,
                columns = columns,
                rows = rows,
                bit = -1,
                address = _localSlotCounter,
                is_local = true,
                system = false
            };
            _localVariables.Add(new_local);
            _localSlotCounter += new_local.Size_in_registers * length;

            return null;
        }

        /// <summary>
        /// EmitLD and the helpers below each add one load or store for v, choosing the _LOCAL
        /// opcode for function locals. The last argument is only the listing text, such as LD
        /// count(12).
        /// </summary>
        private static void EmitLD(List<Instruction> L, Variable v, string varName)
        {
            bool isLocal = v.is_local;
            L.Add(new Instruction(isLocal ? (byte)Instruction.Opcodes.LD_LOCAL : (byte)Instruction.Opcodes.LD, ""));
            L[L.Count - 1].InstructionByte(v.address, v.system, v.var_type, (isLocal ? "LD_LOCAL " : "LD ") + varName + "(" + v.address + ")");
        }

        private static void EmitST(List<Instruction> L, Variable v, string varName)
        {
            bool isLocal = v.is_local;
            L.Add(new Instruction(isLocal ? (byte)Instruction.Opcodes.ST_LOCAL : (byte)Instruction.Opcodes.ST, ""));
            L[L.Count - 1].InstructionByte(v.address, v.system, v.var_type, (isLocal ? "ST_LOCAL " : "ST ") + varName + "(" + v.address + ")");
        }

        /// <summary>
        /// Indexed forms: LDI and STI take the element index from the stack and address the element
        /// from v's base address.
        /// </summary>
        private static void EmitLDI(List<Instruction> L, Variable v, string varName)
        {
            bool isLocal = v.is_local;
            L.Add(new Instruction(isLocal ? (byte)Instruction.Opcodes.LDI_LOCAL : (byte)Instruction.Opcodes.LDI, ""));
            L[L.Count - 1].InstructionByte(v.address, v.system, v.var_type, (isLocal ? "LDI_LOCAL " : "LDI ") + varName + "(" + v.address + ")");
        }

        private static void EmitSTI(List<Instruction> L, Variable v, string varName)
        {
            bool isLocal = v.is_local;
            L.Add(new Instruction(isLocal ? (byte)Instruction.Opcodes.STI_LOCAL : (byte)Instruction.Opcodes.STI, ""));
            L[L.Count - 1].InstructionByte(v.address, v.system, v.var_type, (isLocal ? "STI_LOCAL " : "STI ") + varName + "(" + v.address + ")");
        }

        /// <summary>
        /// Unlike the helpers above, this one takes an explicit address, so array initializers can
        /// store element by element. Global initializers use this ST_IFNDEF form.
        /// </summary>
        private static void EmitSTNI(List<Instruction> L, Variable v, int address, string varName)
        {
            bool isLocal = v.is_local;
            L.Add(new Instruction(isLocal ? (byte)Instruction.Opcodes.ST_IFNDEF_LOCAL : (byte)Instruction.Opcodes.ST_IFNDEF, ""));
            L[L.Count - 1].InstructionByte(address, v.system, v.var_type, (isLocal ? "ST_IFNDEF_LOCAL " : "ST_IFNDEF ") + varName + "(" + address + ")");
        }

        /// <summary>
        /// Plain store at an explicit address, used for array initializers inside functions so the
        /// elements are written on every call, like other function-local initializers.
        /// </summary>
        private static void EmitSTat(List<Instruction> L, Variable v, int address, string varName)
        {
            bool isLocal = v.is_local;

            L.Add(new Instruction(isLocal ? (byte)Instruction.Opcodes.ST_LOCAL : (byte)Instruction.Opcodes.ST, ""));
            L[L.Count - 1].InstructionByte(address, v.system, v.var_type,
                (isLocal ? "ST_LOCAL " : "ST ") + varName + "(" + address + ")");
        }

        /// <summary>
        /// Bit loads and stores take a register address and a bit inside it, from 0 to 15; callers
        /// move higher bits to the next register before calling.
        /// </summary>
        private static void EmitLDBIT(List<Instruction> L, Variable v, int addr, int bit, string varName)
        {
            bool isLocal = v.is_local;
            L.Add(new Instruction(isLocal ? (byte)Instruction.Opcodes.LDBIT_LOCAL : (byte)Instruction.Opcodes.LDBIT, ""));
            L[L.Count - 1].InstructionBit(addr, v.system, bit, v.var_type,
                (isLocal ? "LDBIT_LOCAL " : "LDBIT ") + varName + "(" + addr + ")." + bit);
        }

        private static void EmitSTBIT(List<Instruction> L, Variable v, int addr, int bit, string varName)
        {
            bool isLocal = v.is_local;
            L.Add(new Instruction(isLocal ? (byte)Instruction.Opcodes.STBIT_LOCAL : (byte)Instruction.Opcodes.STBIT, ""));
            L[L.Count - 1].InstructionBit(addr, v.system, bit, v.var_type,
                (isLocal ? "STBIT_LOCAL " : "STBIT ") + varName + "(" + addr + ")." + bit);
        }

        /// <summary>
        /// Indexed bit access: the element index comes from the stack, while addr and bit select
        /// the register step and the bit within the element.
        /// </summary>
        private static void EmitLDBITI(List<Instruction> L, Variable v, int addr, int bit, string varName)
        {
            bool isLocal = v.is_local;
            L.Add(new Instruction(isLocal ? (byte)Instruction.Opcodes.LDBITI_LOCAL : (byte)Instruction.Opcodes.LDBITI, ""));
            L[L.Count - 1].InstructionBit(addr, v.system, bit, v.var_type,
                (isLocal ? "LDBITI_LOCAL " : "LDBITI ") + varName + "(" + addr + ")." + bit);
        }

        private static void EmitSTBITI(List<Instruction> L, Variable v, int addr, int bit, string varName)
        {
            bool isLocal = v.is_local;
            L.Add(new Instruction(isLocal ? (byte)Instruction.Opcodes.STBITI_LOCAL : (byte)Instruction.Opcodes.STBITI, ""));
            L[L.Count - 1].InstructionBit(addr, v.system, bit, v.var_type,
                (isLocal ? "STBITI_LOCAL " : "STBITI ") + varName + "(" + addr + ")." + bit);
        }




        public Variable GetVariableFromName(string name)
        {
            // While a function is being declared, locals are searched first and shadow globals and
            // system variables with the same name.
            if (_in_func_dec)
            {
                foreach (Variable local in _localVariables)
                {
                    if (local.name == name)
                        return local;
                }
            }

            // System variables are searched before globals, so if a global ever shared a system
            // name the system one would win; IsNameReserved keeps that from happening.
            foreach (Variable var in system_variables)
            {
                if (var.name == name)
                    return var;
            }

            foreach (Variable var in general_variables)
            {
                if (var.name == name)
                    return var;
            }

            // Null means the name is unknown; callers add Script_variable_not_exist themselves.
            return null;
        }

        public string AddAlias(string alias_name, string variable_name, int offset, int bit)
        {
            string error_reserved = IsNameReserved(alias_name);
            if (error_reserved != null)
                return error_reserved;

            // The base can be any known name, including a system variable or an earlier alias, and
            // its address is copied.
            Variable base_var = GetVariableFromName(variable_name);
            if (base_var == null)
                return string.Format(Properties.Resources.Script_variable_not_exist, variable_name);

            // The bit must lie inside the base variable, for example 0-31 for 32-bit types. An
            // offset of -1 means the alias refers to a whole variable, not an array element.
            if (bit >= base_var.Size_in_bits)  // Bit bigger tan var size
                return Properties.Resources.Script_wrong_bit_index;

            if (offset >= base_var.length)
                return Properties.Resources.Script_array_index_too_big;


            // The alias copies input_register, system, address and modbus address from its base
            // and is marked is_alias, so GetFirstFreeAddress skips it and it uses no memory of its
            // own.
            Variable new_var = new Variable
            {
                name = alias_name,
                length = 1,
                input_register = base_var.input_register,
                is_alias = true,
                system = base_var.system,
                address = base_var.address,
                modbus_address = base_var.modbus_address
            };

            if (offset != -1) // Is array element
            {
                // The element offset is counted in registers. For example, element 3 of a float
                // array adds 6.
                new_var.address += (offset * base_var.Size_in_registers);
                new_var.modbus_address += (offset * base_var.Size_in_registers);
            }

            // Bits at 16 and above move to the next register. For example, bit 20 of a 32-bit
            // variable becomes bit 4 at address + 1.
            while (bit >= 16)
            {
                new_var.address += 1;
                new_var.modbus_address += 1;
                bit -= 16;
            }

            // A bit of -1, passed for whole-value aliases, skips the loop, so later reads and
            // writes use LD and ST instead of the bit forms.
            new_var.bit = bit;

            new_var.var_type = base_var.var_type;

            // Aliases go only into general_variables; they never enter the named or calendar
            // lists.
            general_variables.Add(new_var);
            return null;
        }




        /// <summary>
        /// Returns the Function with the requested mnemonic or Null
        /// </summary>
        /// <param name="name">Mnemonic</param>
        /// <returns></returns>
        private Function GetFunctionFromName(string name)
        {
            // Validate name
            foreach (Function function in functions)
            {
                // Linear search in table order. Built-ins come first, and EnterFUNCDEC rejects a
                // name already present, so at most one entry matches.
                if (name == function.name)
                {
                    return function;
                }
            }

            return null;
        }

        private bool ValidateFunctionParameterCount(string name, int parameter_count)
        {
            // Validate number of parameters
            foreach (Function function in functions)
            {
                if (name == function.name)
                {
                    // A count of -1 means the function accepts any number of parameters, but at
                    // least one.
                    if (parameter_count == function.parameter_count)
                        return true;
                    else if ((function.parameter_count == -1) && (parameter_count > 0))  // Accept any number of parameters
                        return true;
                    return false;
                }
            }

            // A name not in the table counts as invalid.
            return false;
        }

        // Definiciones de constantes del sistema
        public void CreateSystemConstants()
        {
            // The table is rebuilt for each walk. Values are written as text for Constant to
            // parse, and the negative ones go through sbyte so their text is -3, -2 and -1.
            constants.Clear();
            constants.Add(new Constant("MODEM_STATUS_OFF", ((byte)0x00).ToString()));
            constants.Add(new Constant("MODEM_STATUS_TURNING_ON", ((byte)0x01).ToString()));
            constants.Add(new Constant("MODEM_STATUS_REGISTERING", ((byte)0x03).ToString()));
            constants.Add(new Constant("MODEM_STATUS_REGISTERED", ((byte)0x04).ToString()));
            constants.Add(new Constant("MODEM_STATUS_CONNECTING", ((byte)0x05).ToString()));
            constants.Add(new Constant("MODEM_STATUS_CONNECTED", ((byte)0x06).ToString()));
            constants.Add(new Constant("MODEM_STATUS_NO_SIM", ((sbyte)-3).ToString()));
            constants.Add(new Constant("MODEM_STATUS_WAITING_PIN", ((sbyte)-2).ToString()));
            constants.Add(new Constant("MODEM_STATUS_WRONG_PIN", ((sbyte)-1).ToString()));

            constants.Add(new Constant("LORA_STATUS_OFF", ((byte)0x00).ToString()));
            constants.Add(new Constant("LORA_STATUS_TURNING_ON", ((byte)0x01).ToString()));
            constants.Add(new Constant("LORA_STATUS_ON", ((byte)0x02).ToString()));
            constants.Add(new Constant("LORA_STATUS_JOINING", ((byte)0x03).ToString()));
            constants.Add(new Constant("LORA_STATUS_JOINED", ((byte)0x04).ToString()));
            constants.Add(new Constant("LORA_STATUS_JOIN_TIMEOUT", ((byte)0x05).ToString()));

            constants.Add(new Constant("WIFI_STATUS_OFF", ((byte)0x00).ToString()));
            constants.Add(new Constant("WIFI_STATUS_DISCONNECTED", ((byte)0x01).ToString()));
            constants.Add(new Constant("WIFI_STATUS_CONNECTING", ((byte)0x02).ToString()));
            constants.Add(new Constant("WIFI_STATUS_CONNECTED", ((byte)0x03).ToString()));

            constants.Add(new Constant("MQTT_STATUS_DISCONNECTED", ((byte)0x00).ToString()));
            constants.Add(new Constant("MQTT_STATUS_CONNECTING", ((byte)0x01).ToString()));
            constants.Add(new Constant("MQTT_STATUS_CONNECTED", ((byte)0x02).ToString()));

            constants.Add(new Constant("BATTERY_STATUS_CHARGED", ((byte)0x01).ToString()));
            constants.Add(new Constant("BATTERY_STATUS_CHARGING", ((byte)0x00).ToString()));
            constants.Add(new Constant("BATTERY_STATUS_NO_POWER", ((byte)0x02).ToString()));
            constants.Add(new Constant("BATTERY_STATUS_OTHER", ((byte)0x03).ToString()));

            constants.Add(new Constant("LED_OFF", ((byte)0x00).ToString()));
            constants.Add(new Constant("LED_ON", ((byte)0x01).ToString()));
            constants.Add(new Constant("LED_BLINK_SLOW", ((byte)0x02).ToString()));
            constants.Add(new Constant("LED_BLINK_FAST", ((byte)0x03).ToString()));
            constants.Add(new Constant("LED_BLIP", ((byte)0x04).ToString()));

            constants.Add(new Constant("POWER_OFF", ((byte)0x00).ToString()));
            constants.Add(new Constant("POWER_12V", ((byte)0x01).ToString()));
            constants.Add(new Constant("POWER_24V", ((byte)0x02).ToString()));
        }

        public Constant GetConstantFromName(string name)
        {
            // Linear search; returns null when no constant has that name.
            foreach (Constant constant in constants)
            {
                if (constant.name == name)
                    return constant;
            }

            return null;
        }

        /// <summary>
        /// A bit index may be a literal integer or the name of a declared constant.
        /// </summary>
        private bool TryParseBit(string textBit, out int bit)
        {
            if (int.TryParse(textBit, out bit))
                return true;

            Constant c = GetConstantFromName(textBit);
            if (c != null)
            {
                // The stored value is cast to int, so a constant declared as 20 selects bit 20.
                bit = (int)c.value;
                return true;
            }

            return false;
        }

        public string AddConstant(string name, string value)
        {
            string error_reserved = IsNameReserved(name);
            if (error_reserved != null)
                return error_reserved;

            // The name is checked first; then the text must parse as a number, or the constant is
            // not stored.
            Constant constant = new Constant(name, value);

            // Validate as number
            if (constant.type == Constant.Tipo.NULL)
                return "El n�mero no es v�lido";

            constants.Add(constant);
            return null;
        }

        public string IsNameReserved(string name)
        {
            // The checks run in this order and the first match decides the message; null means the
            // name is free.
            if (GetVariableFromName(name) != null)
                return string.Format(Properties.Resources.Script_variable_with_same_name, name);

            if (GetConstantFromName(name) != null)
                return string.Format(Properties.Resources.Script_constant_with_same_name, name);

            if (GetFunctionFromName(name) != null)
                return string.Format(Properties.Resources.Script_function_with_same_name, name);

            return null;
        }
        #endregion





        public override void EnterProgram([NotNull] valvarioCParser.ProgramContext context)
        {
            // All per-walk tables are emptied so a new walk starts from nothing, and the result
            // grid is cleared so only this walk's errors show.
            _instructionsGlobal.Clear();
            _grid_result.Rows.Clear();
            _compilingLogReport = false;

            constants.Clear();
            general_variables.Clear();
            named.Clear();
            calendar.Clear();
            slaves.Clear();
            queries.Clear();

            // Expresions
            _instructionsExp1 = new List<List<Instruction>>();
            // Expression buffers start with no levels; the first EnterEXPRESSION1 creates level 0.
            _compilingExpresion1 = new List<bool>();
            _expression1NestingLevel = -1;
            _instructionsExp2 = new List<List<Instruction>>();
            _compilingExpresion2 = new List<bool>();
            _expression2NestingLevel = -1;

            // The per-call instance counters start again at 0 on every compile.
            foreach (Function function in functions)
            {
                function.call_index_count = 0;
            }

            _assembly_length = 0;

            // Task numbering and call depth restart for each walk.
            _task_count = 0;

            _functionNestingLevel = -1;

            // Call-graph data from an earlier walk must not reach this walk's pool sizing.
            _task_instruction_indices.Clear();
            _task_callees.Clear();
            _main_callees.Clear();

            // Symbol tables are rebuilt before any declaration handler runs, so user names are
            // checked against the built-in names from the start.
            UpdateSystemVariables();
            CreateSystemConstants();
            UpdateFunctions();

            _finishedDeclarations = false;
        }

        /// <summary>
        /// Returns the largest local-slot total along any call chain that starts at funcName. It
        /// counts only user-defined functions; built-ins contribute 0.
        /// </summary>
        private int ComputeMaxDepth(string funcName, HashSet<string> visited)
        {
            Function func = GetFunctionFromName(funcName);
            if (func == null || !func.is_user_defined)
                return 0;
            // A name already on the current path contributes 0, so recursion does not loop
            // forever. A recursive chain is counted once.
            if (!visited.Add(funcName))  // cycle or already visited on this path
                return 0;
            int maxChild = 0;
            // callees is filled by ExitFUNCTION while this function's body is compiled.
            foreach (string callee in func.callees)
            {
                int depth = ComputeMaxDepth(callee, visited);
                if (depth > maxChild)
                    maxChild = depth;
            }
            // The name is removed on the way back, so visited tracks only the current path.
            // Sibling branches that call the same function are each still counted.
            visited.Remove(funcName);
            // For example, if f has 4 slots and calls g (3 slots) and h (5 slots), the result is 4
            // + max(3, 5) = 9.
            return func.local_slot_count + maxChild;
        }

        public override void ExitProgram([NotNull] valvarioCParser.ProgramContext context)
        {
            // Add fine program instruction
            AddInstruction(new Instruction((byte)Instruction.Opcodes.END, "END"));

            // Compute max pool offset needed by main + all user functions
            int maxBase = 0;
            // Each context gets its own region of the pool: the deepest user-function chain of
            // main code takes the first maxBase slots, and task pools follow in task order. For
            // example, with main needing 9 slots and two tasks needing 5 and 4, the tasks get
            // offsets 9 and 14 and the total is 18.
            foreach (string callee in _main_callees)
            {
                int d = ComputeMaxDepth(callee, new HashSet<string>());
                if (d > maxBase) maxBase = d;
            }

            // Assign pool_offset for each task in registration order
            int offset = maxBase;
            // Task t's TASK instruction index and callee set were added at the same position in
            // EnterTASK_STATEMENT, so both lists line up.
            for (int t = 0; t < _task_instruction_indices.Count; t++)
            {
                int taskMax = 0;
                foreach (string callee in _task_callees[t])
                {
                    int d = ComputeMaxDepth(callee, new HashSet<string>());
                    if (d > taskMax) taskMax = d;
                }
                // byte4 of the TASK instruction receives the pool offset. It is cast to byte, so
                // offsets above 255 do not fit, which is why the total is checked against 256
                // below.
                _instructionsGlobal[_task_instruction_indices[t]].byte4 = (byte)offset;
                // also update text to include pool info
                _instructionsGlobal[_task_instruction_indices[t]].text += " [pool=" + offset + "]";
                // offset is the running end of the pool, so after the loop it holds the total slot
                // count checked next.
                offset += taskMax;
            }

            // Validate total pool fits.
            if (offset > 256)
                AddErrorToGrid($"Pool de variables locales insuficiente: se requieren {offset} slots, disponibles {256}", -1);

            // The finished program, named and calendar tables, slaves and queries are handed to
            // the shared configuration. This happens even when errors were reported above.
            FormMain.dlgScript._assembly_length = _assembly_length;
            FormMain.dlgScript._task_count = _task_count;

            FormMain.configuration.script.asm = _instructionsGlobal;
            FormMain.configuration.script.named = named;
            FormMain.configuration.script.calendar = calendar;
            FormMain.configuration.script.slaves = slaves;
            FormMain.configuration.script.queries = queries;

            variablesMemoryUsePercentage = VariablesMemoryUsePercentage();
        }

        public override void EnterCONSTDEC_NUMBER([NotNull] valvarioCParser.CONSTDEC_NUMBERContext context)
        {
            // The constant is not added here; the number handler that runs under this node adds it
            // under this name, which is child 1.
            _constantDeclaration = true;
            _constantName = context.children[1].GetText();
        }

        public override void EnterVARDEC([NotNull] valvarioCParser.VARDECContext context)
        {
            // Each declaration rule clears the type byte on entry; its STORAGE, CLASS_DEF and
            // TYPE_DEF children then add their bits before any exit handler reads it.
            _varType = 0x00;
        }

        public override void EnterVARDEC_ARRAY([NotNull] valvarioCParser.VARDEC_ARRAYContext context)
        {
            _varType = 0x00;
        }

        public override void EnterVARINIT_NUMBER([NotNull] valvarioCParser.VARINIT_NUMBERContext context)
        {
            _varType = 0x00;
        }

        public override void EnterVARINIT_CONST([NotNull] valvarioCParser.VARINIT_CONSTContext context)
        {
            _varType = 0x00;
        }

        public override void EnterVARINIT_ARRAY([NotNull] valvarioCParser.VARINIT_ARRAYContext context)
        {
            _varType = 0x00;
        }

        /// <summary>
        /// Query declarations build their type byte the same way, and CompileQuery passes it on to
        /// AddVariable.
        /// </summary>
        public override void EnterQUERYDEC([NotNull] valvarioCParser.QUERYDECContext context)
        {
            _varType = 0x00;
        }

        public override void EnterQUERYDEC_ARRAY([NotNull] valvarioCParser.QUERYDEC_ARRAYContext context)
        {
            _varType = 0x00;
        }

        // Funciona para cualquier sitio en las reglas
        public override void EnterSTORAGE([NotNull] valvarioCParser.STORAGEContext context)
        {
            // Static sets 0x80 with plain assignment, so any bits set earlier in the declaration
            // are cleared.
            if (context.children[0].GetText() == "static")
                _varType = 0x80;
        }

        // Funciona para cualquier sitio en las reglas
        public override void EnterCLASS_DEF([NotNull] valvarioCParser.CLASS_DEFContext context)
        {
            // Class bits are OR-ed in: telemetry 0x01, attribute 0x02, shared 0x03, calendar 0x0C.
            if (context.children[0].GetText() == "telemetry")
                _varType |= 0x01;
            else if (context.children[0].GetText() == "attribute")
                _varType |= 0x02;
            else if (context.children[0].GetText() == "shared")
                _varType |= 0x03;
            else if (context.children[0].GetText() == "calendar")
                _varType |= 0x0C;
        }

        // Funciona para cualquier sitio en las reglas
        public override void EnterTYPE_DEF([NotNull] valvarioCParser.TYPE_DEFContext context)
        {
            // The numeric type uses bits 0x70: int 0x00, uint 0x10, long 0x20, ulong 0x30, float
            // 0x40.
            if (context.children[0].GetText() == "int")
                _varType |= 0x00;
            else if (context.children[0].GetText() == "uint")
                _varType |= 0x10;
            else if (context.children[0].GetText() == "long")
                _varType |= 0x20;
            else if (context.children[0].GetText() == "ulong")
                _varType |= 0x30;
            else if (context.children[0].GetText() == "float")
                _varType |= 0x40;
        }

        // a�adir variable a la tabla de variables
        public override void ExitVARDECLIST_SINGLE([NotNull] valvarioCParser.VARDECLIST_SINGLEContext context)  // Declaracion de variable
        {
            // The name is child 0. The type byte came from the enclosing declaration's children,
            // so it applies to every name in the list.
            string varName = context.children[0].GetText();

            string errorCheck;

            // Inside a function the name becomes a local, and none of the global rules below
            // apply.
            if (_in_func_dec)
            {
                errorCheck = AddLocalVariable(varName, _varType);
                if (errorCheck != null)
                    AddErrorToGrid(errorCheck, context.Start.Line);
                return;
            }

            if (_finishedDeclarations)
            {
                AddErrorToGrid(Properties.Resources.Script_assignment_after_declarations, context.Start.Line);
                return;
            }

            _varLength = 1;

            // Not allow for send array to Calendar Variables
            if (_varLength > 1 && ((_varType & 0x0C) == 0x0C))
            {
                AddErrorToGrid(Properties.Resources.Script_calendar_variable_cant_be_array, context.Start.Line);
                return;
            }

            // Calendar variables need an initializer, so a bare calendar declaration is reported
            // and nothing is declared.
            if ((_varType & 0x0C) == 0x0C)
            {
                AddErrorToGrid(Properties.Resources.Script_calendar_variable_must_init, context.Start.Line);
                return;
            }

            // A scalar global gets the next free register; no code is emitted for it.
            errorCheck = AddVariable(varName, _varType, _varLength);
            if (errorCheck != null)
                AddErrorToGrid(errorCheck, context.Start.Line);
        }

        public override void ExitVARDECLIST_MULT([NotNull] valvarioCParser.VARDECLIST_MULTContext context)  // Declaracion de variables
        {
            // Handled like ExitVARDECLIST_SINGLE: child 0 is the name and the shared type byte
            // applies.
            string varName = context.children[0].GetText();

            string errorCheck;

            if (_in_func_dec)
            {
                errorCheck = AddLocalVariable(varName, _varType);
                if (errorCheck != null)
                    AddErrorToGrid(errorCheck, context.Start.Line);
                return;
            }

            if (_finishedDeclarations)
            {
                AddErrorToGrid(Properties.Resources.Script_assignment_after_declarations, context.Start.Line);
                return;
            }

            // Not allow for send array to Calendar Variables
            if ((_varType & 0x0C) == 0x0C)
            {
                AddErrorToGrid(Properties.Resources.Script_calendar_variable_must_init, context.Start.Line);
                return;
            }

            _varLength = 1;

            errorCheck = AddVariable(varName, _varType, _varLength);
            if (errorCheck != null)
                AddErrorToGrid(errorCheck, context.Start.Line);
        }

        public override void ExitVARDEC_ARRAY([NotNull] valvarioCParser.VARDEC_ARRAYContext context)   // Declaracion de variable de tipo array
        {
            // The size handlers ran as children before this exit, so _arrayColumns already holds
            // the 1D size or the column count.
            _varLength = _arrayColumns;

            int child_number;
            bool storageIsPresent = (_varType & 0x80) != 0;
            bool classIsPresent = ((_varType & 0x03) | (_varType & 0x0C)) != 0;

            // The position of the name among the children shifts by one for each optional storage
            // or class keyword that is present.
            if (storageIsPresent & classIsPresent)
                child_number = 3;
            else if (storageIsPresent | classIsPresent)
                child_number = 2;
            else
                child_number = 1;

            string varName = context.children[child_number].GetText();

            string errorCheck;

            if (_in_func_dec)
            {
                // A 1D size left _arrayRows at 1, which selects the length overloads; anything
                // else is declared as rows by columns.
                if (_arrayRows == 1)
                    errorCheck = AddLocalVariable(varName, _varType, _varLength);
                else
                    errorCheck = AddLocalVariable(varName, _varType, _arrayRows, _arrayColumns);
                if (errorCheck != null)
                    AddErrorToGrid(errorCheck, context.Start.Line);
                return;
            }

            if (_finishedDeclarations)
            {
                AddErrorToGrid(Properties.Resources.Script_assignment_after_declarations, context.Start.Line);
                return;
            }

            // Not allow for send array to Calendar Variables
            if ((_varType & 0x0C) == 0x0C)
            {
                AddErrorToGrid(Properties.Resources.Script_calendar_variable_must_init, context.Start.Line);
                return;
            }

            if (_arrayRows == 1)
                errorCheck = AddVariable(varName, _varType, _varLength);
            else
                errorCheck = AddVariable(varName, _varType, _arrayRows, _arrayColumns);
            if (errorCheck != null)
                AddErrorToGrid(errorCheck, context.Start.Line);
        }

        public override void ExitVARINIT_NUMBER([NotNull] valvarioCParser.VARINIT_NUMBERContext context)  // Declaracion e inicializacion de variable
        {
            bool storageIsPresent = (_varType & 0x80) != 0;
            bool classIsPresent = (_varType & 0x03) != 0 || (_varType & 0x0C) == 0x0C;

            string varName;

            // Optional storage and class keywords each shift the name one child to the right:
            // static telemetry int x = 5 puts the name at child 3, and a plain int x = 5 at child
            // 1.
            if (storageIsPresent & classIsPresent)
                varName = context.children[3].GetText();
            else if (storageIsPresent | classIsPresent)
                varName = context.children[2].GetText();
            else
                varName = context.children[1].GetText();

            string errorCheck;

            if (_in_func_dec)
            {
                // The value expression was walked before this exit and its code is already in the
                // program, so a single store pops it into the new local.
                errorCheck = AddLocalVariable(varName, _varType);
                if (errorCheck != null) { AddErrorToGrid(errorCheck, context.Start.Line); return; }
                // AddLocalVariable appends on success, so the last local is the one just declared.
                Variable local = _localVariables[_localVariables.Count - 1];
                List<Instruction> inits = new List<Instruction>();
                // In a function, the initializer is stored with a plain ST, so it runs on every
                // call.
                EmitST(inits, local, local.name);
                AddInstructionsRange(inits);
                return;
            }

            if (_finishedDeclarations)
            {
                AddErrorToGrid(Properties.Resources.Script_assignment_after_declarations, context.Start.Line);
                return;
            }

            _varLength = 1;

            errorCheck = AddVariable(varName, _varType, _varLength);
            if (errorCheck != null)
            {
                AddErrorToGrid(errorCheck, context.Start.Line);
                return;
            }

            Variable varNumber = general_variables[general_variables.Count - 1];

            List<Instruction> qList = new List<Instruction>();
            // A global initializer uses ST_IFNDEF to store the value the expression left on the
            // stack.
            EmitSTNI(qList, varNumber, varNumber.address, varNumber.name);
            AddInstructionsRange(qList);
        }

        public override void ExitVARINIT_CONST([NotNull] valvarioCParser.VARINIT_CONSTContext context)  // Declaracion de constante
        {
            byte temp_type = _varType;

            if (_finishedDeclarations && !_in_func_dec)
            {
                AddErrorToGrid(Properties.Resources.Script_assignment_after_declarations, context.Start.Line);
                return;
            }

            List<Instruction> qList = new List<Instruction>();

            string varName = "";
            string valueName = "";
            string value = "";

            _varLength = 1;

            bool storageIsPresent = (_varType & 0x80) != 0;
            bool classIsPresent = ((_varType & 0x03) | (_varType & 0x0C)) != 0;

            // The value is a constant name two children after the variable name, so both positions
            // move together as keywords are added.
            if (storageIsPresent & classIsPresent)
            {
                varName = context.children[3].GetText();
                valueName = context.children[5].GetText();
            }
            else if (storageIsPresent && !classIsPresent)
            {
                varName = context.children[2].GetText();
                valueName = context.children[4].GetText();
            }
            else if (!storageIsPresent & classIsPresent)
            {
                varName = context.children[2].GetText();
                valueName = context.children[4].GetText();
            }
            else
            {
                varName = context.children[1].GetText();
                valueName = context.children[3].GetText();
            }

            // Only a declared constant is accepted. Its text, not its parsed value, is compiled
            // again below with a type check against the new variable.
            Constant constant = GetConstantFromName(valueName);
            if (constant == null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_const_not_declared, valueName), context.Start.Line);
                return;
            }
            value = constant.text;

            string errorCheck;
            if (_in_func_dec)
            {
                errorCheck = AddLocalVariable(varName, temp_type);
                if (errorCheck != null) { AddErrorToGrid(errorCheck, context.Start.Line); return; }
                Variable local = _localVariables[_localVariables.Count - 1];
                // Unlike the numeric initializer, this path builds the literal load itself and
                // then the store.
                qList.AddRange(CompileLiteral(value, local, context.Start.Line));
                EmitST(qList, local, local.name);
                AddInstructionsRange(qList);
                return;
            }

            if (_finishedDeclarations)
            {
                AddErrorToGrid(Properties.Resources.Script_assignment_after_declarations, context.Start.Line);
                return;
            }

            errorCheck = AddVariable(varName, _varType, _varLength);
            if (errorCheck != null)
            {
                AddErrorToGrid(errorCheck, context.Start.Line);
                return;
            }

            Variable varNumber = general_variables[general_variables.Count - 1];

            // CompileLiteral checks the constant against the variable type and adds its own error
            // row; ST_IFNDEF then stores the value, as for numeric initializers.
            qList.AddRange(CompileLiteral(value, varNumber, context.Start.Line));
            EmitSTNI(qList, varNumber, varNumber.address, varNumber.name);
            AddInstructionsRange(qList);
        }

        public override void ExitVARINIT_ARRAY([NotNull] valvarioCParser.VARINIT_ARRAYContext context)   // Declaracion e inicializacion de variable de tipo array
        {
            // The order and calendar checks apply only to globals; inside a function an
            // initialized array always becomes a local.
            if (!_in_func_dec)
            {
                if (_finishedDeclarations)
                {
                    AddErrorToGrid(Properties.Resources.Script_assignment_after_declarations, context.Start.Line);
                    return;
                }

                // Not allow for send array to Calendar Variables
                if ((_varType & 0x0C) == 0x0C)
                {
                    AddErrorToGrid(Properties.Resources.Script_calendar_variable_cant_be_array, context.Start.Line);
                    return;
                }
            }

            List<Instruction> qList = new List<Instruction>();

            string varName = "";
            string value = "";

            // _arrayPosition holds the size from the 1D size handler that ran as a child.
            _varLength = _arrayPosition;

            bool storageIsPresent = (_varType & 0x80) != 0;
            bool classIsPresent = ((_varType & 0x03) | (_varType & 0x0C)) != 0;

            int child_number;

            // Each keyword shifts both the name and the value list by one child; the list sits
            // four children after the name.
            if (storageIsPresent & classIsPresent)
            {
                varName = context.children[3].GetText();
                child_number = 7;
            }
            else if (storageIsPresent && !classIsPresent)
            {
                varName = context.children[2].GetText();
                child_number = 6;
            }
            else if (!storageIsPresent & classIsPresent)
            {
                varName = context.children[2].GetText();
                child_number = 6;
            }
            else
            {
                varName = context.children[1].GetText();
                child_number = 5;
            }

            // Splitting at commas gives one string per element, so 1,2,3 gives three strings to
            // compare with the declared size.
            string[] values = context.children[child_number].GetText().Split(',');


            // The initializer list must have exactly the declared number of elements, and there
            // must be at least 2 of them.
            if (_varLength == 1)
            {
                AddErrorToGrid(Properties.Resources.Script_array_size_one, context.Start.Line);
                return;
            }
            else if (_varLength != values.Length)
            {
                AddErrorToGrid(Properties.Resources.Script_wrong_array_size, context.Start.Line);
                return;
            }
            else if (_varLength < 2 || _varLength > 255)
            {
                AddErrorToGrid(Properties.Resources.Script_wrong_array_size, context.Start.Line);
                return;
            }

            // Declare Variable
            string errorCheck;
            // The array is declared only after the size checks pass, so a wrong element count
            // declares nothing.
            if (_in_func_dec)
                errorCheck = AddLocalVariable(varName, _varType, _varLength);
            else
                errorCheck = AddVariable(varName, _varType, _varLength);
            if (errorCheck != null)
            {
                AddErrorToGrid(errorCheck, context.Start.Line);
                return;
            }

            // Store values in new variable
            Variable varNumber = _in_func_dec
                ? _localVariables[_localVariables.Count - 1]
                : general_variables[general_variables.Count - 1];

            // iter walks the element addresses: a global float array at 40 stores at 40, 42 and
            // 44, and a local array steps through its slot numbers the same way.
            int iter = varNumber.address;
            int hsize = 1;
            // 32-bit elements take two registers, so each store moves the address by 2.
            if (varNumber.Is_32_bits) hsize = 2;

            Constant constant = new Constant("", "");

            for (int j = 0; j < _varLength; j++)
            {
                // Each element is parsed on its own, checked against the array type, then loaded
                // and stored before the next one.
                constant = new Constant("", values[j]);

                // A variable can only be initialized to a numeric constant
                // float  can only be constants int, uint, long, or ulong floats
                // long   can only be constants int, uint, long, or ulong
                // ulong  can only be constants int, uint, long, or ulong
                // uint   can only be constants int, uint, long, or ulong
                // int    can only be constants int, uint, long, or ulong floats
                if ((varNumber.Is_int || varNumber.Is_long) &&
                    (constant.type != Constant.Tipo.SHORT && constant.type != Constant.Tipo.UINT) ||
                    (varNumber.Is_uint || varNumber.Is_ulong) && constant.text.StartsWith("-") ||
                    (!varNumber.Is_float && constant.type == Constant.Tipo.FLOAT) || (varNumber.Is_float && constant.type != Constant.Tipo.FLOAT))
                {
                    // A mismatch returns before AddInstructionsRange, so none of the element
                    // stores reach the program, although the variable is already declared.
                    AddErrorToGrid(Properties.Resources.Script_type_missmatch, context.Start.Line);
                    return;
                }

                value = constant.text;

                qList.AddRange(CompileLiteral(value, varNumber, context.Start.Line));
                if (_in_func_dec)
                    EmitSTat(qList, varNumber, iter, varNumber.name);
                else
                    EmitSTNI(qList, varNumber, iter, varNumber.name);

                iter += hsize;
            }

            // All element loads and stores join the program together, in element order.
            AddInstructionsRange(qList);
        }

        public override void EnterVARDEC_ALIAS([NotNull] valvarioCParser.VARDEC_ALIASContext context)
        {
            // Lets the size handlers inside this declaration accept 0, which is a valid element
            // index here.
            _compilingAlias = true;
        }

        public override void ExitVARDEC_ALIAS([NotNull] valvarioCParser.VARDEC_ALIASContext context)   // Declaracion de alias
        {
            // Cleared first, since the index handlers have already run as children.
            _compilingAlias = false;

            if (_finishedDeclarations)
            {
                AddErrorToGrid(Properties.Resources.Script_assignment_after_declarations, context.Start.Line);
                return;
            }

            int array_number = 0;

            // The alias name is child 1 and the base is child 3; a semicolon at child 4 means no
            // index follows.
            string aliasName = context.children[1].GetText();

            string variableName = context.children[3].GetText();

            Variable var = GetVariableFromName(variableName);

            if (var == null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_exist, variableName), context.Start.Line);
                return;
            }

            if (context.children[4].GetText() == ";")
            {
                array_number = -1;
            }
            else
            {
                // Get array variable
                if (var.rows > 1)
                {
                    // For a 2D base the two bracket values form a flat index; for example, [1][3]
                    // on a base with 4 columns gives 7.
                    array_number = (_arrayRows * var.columns) + _arrayColumns;
                }
                else
                {
                    array_number = _arrayColumns;
                }

                // The index must lie in 0 to length-1; AddAlias then scales it to registers.
                if (array_number < 0 || array_number > (var.length - 1))
                {
                    AddErrorToGrid(Properties.Resources.Script_wrong_array_index, context.Start.Line);
                    return;
                }
            }

            // A bit argument of -1 makes a whole-value alias.
            string errorCheck = AddAlias(aliasName, variableName, array_number, -1);
            if (errorCheck != null)
            {
                AddErrorToGrid(errorCheck, context.Start.Line);
                return;
            }
        }

        public override void EnterVARDEC_ALIAS_BIT([NotNull] valvarioCParser.VARDEC_ALIAS_BITContext context)
        {
            _compilingAlias = true;
        }

        public override void ExitVARDEC_ALIAS_BIT([NotNull] valvarioCParser.VARDEC_ALIAS_BITContext context)    // Declaracion de alias de bit
        {
            _compilingAlias = false;

            if (_finishedDeclarations)
            {
                AddErrorToGrid(Properties.Resources.Script_assignment_after_declarations, context.Start.Line);
                return;
            }

            int array_number = 0;
            int bit_number = -1;

            Constant bit;

            string aliasName = context.children[1].GetText();

            string variableName = context.children[3].GetText();

            Variable var = GetVariableFromName(variableName);
            if (var == null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_exist, variableName), context.Start.Line);
                return;
            }

            // A dot at child 4 means the bit belongs to the whole base; the bit token is then
            // child 5.
            if (context.children[4].GetText() == ".")
            {
                array_number = -1;
                // The bit token is either a constant name, replaced by its value, or a literal
                // number; AddAlias checks it against the base size.
                if (context.children[5] is ITerminalNode token)
                {
                    if (token.Symbol.Type == valvarioCParser.NAME)
                    {
                        string constantName = context.children[5].GetText();
                        bit = GetConstantFromName(constantName);
                        if (bit == null)
                        {
                            AddErrorToGrid(string.Format(Properties.Resources.Script_const_not_declared, constantName), context.Start.Line);
                            return;
                        }
                        bit_number = (int)bit.value;
                    }
                    else if (token.Symbol.Type == valvarioCParser.NUMBER)
                    {
                        bit_number = int.Parse(context.children[5].GetText());
                    }
                }
            }
            else // Array alias
            {
                // Get array variable
                if (var.rows > 1)
                {
                    array_number = (_arrayRows * var.columns) + _arrayColumns;
                }
                else
                {
                    array_number = _arrayColumns;
                }


                if (array_number < 0 || array_number > (var.length - 1))
                {
                    AddErrorToGrid(Properties.Resources.Script_wrong_array_index, context.Start.Line);
                    return;
                }

                // For an element alias the bit is child 6. If that child is not a NAME or NUMBER
                // terminal, bit_number stays -1 and the alias covers the whole element.
                if (context.children[6] is ITerminalNode token)
                {
                    if (token.Symbol.Type == valvarioCParser.NAME)
                    {
                        string constantName = context.children[6].GetText();
                        bit = GetConstantFromName(constantName);
                        if (bit == null)
                        {
                            AddErrorToGrid(string.Format(Properties.Resources.Script_const_not_declared, constantName), context.Start.Line);
                            return;
                        }
                        bit_number = (int)bit.value;
                    }
                    else if (token.Symbol.Type == valvarioCParser.NUMBER)
                    {
                        bit_number = int.Parse(context.children[6].GetText());
                    }
                }
            }

            // AddAlias also moves bits 16 and above to the next register, so any stored bit other
            // than -1 is below 16.
            string errorCheck = AddAlias(aliasName, variableName, array_number, bit_number);
            if (errorCheck != null)
            {
                AddErrorToGrid(errorCheck, context.Start.Line);
                return;
            }
        }

        public override void EnterSLAVEDEC([NotNull] valvarioCParser.SLAVEDECContext context)   // Configura un esclavo SDI o Modbus
        {
            if (_finishedDeclarations)
            {
                AddErrorToGrid(Properties.Resources.Script_assignment_after_declarations, context.Start.Line);
                return;
            }

            try
            {
                // Child 2 holds the comma-separated settings, and the first item is the interface
                // name, compared in lower case. For example, modbus_rs485_ext1,5,10,big_endian
                // gives interface code 3, slave id 5, period 10 and encoding 1.
                string iface = context.children[2].GetText();

                string[] ifaceType = iface.Split(',');

                string slaveiface = ifaceType[0];
                slaveiface = slaveiface.ToLower();

                _slaveiface = slaveiface;

                // At most 32 slaves are allowed. _slaveiface is set before this check, so later
                // queries are validated against the rejected slave's interface.
                if (slaves.Count == 32)
                {
                    AddErrorToGrid(string.Format(Properties.Resources.Script_too_many_slaves, 32), context.Start.Line);
                    return;
                }

                // The slave is appended only after all its items pass, so any rejection leaves
                // slaves unchanged and later queries attach to the previous slave.
                Slave newSlave = new Slave();

                if ((slaveiface == "modbus_rs485_ext1") || (slaveiface == "modbus_rs485_ext2"))
                {
                    if (slaveiface == "modbus_rs485_ext1") newSlave.iface = 3;
                    else if (slaveiface == "modbus_rs485_ext2") newSlave.iface = 4;

                    // Convert.ToByte throws on text that is not a whole number from 0 to 255; the
                    // catch reports that, and a missing item, as a wrong slave definition.
                    newSlave.slave_id = Convert.ToByte(ifaceType[1]);
                    newSlave.period = Convert.ToByte(ifaceType[2]);
                    // A period of 0 is rejected for Modbus and gavin slaves.
                    if (newSlave.period == 0)
                    {
                        AddErrorToGrid(Properties.Resources.Script_query_frequency_not_cero, context.Start.Line);
                        return;
                    }

                    // The endianness word is compared as written, without lowering its case:
                    // little_endian gives encoding 0 and big_endian gives 1.
                    string mbEndianess = ifaceType[3];
                    if (mbEndianess == "little_endian")
                    {
                        newSlave.encoding = 0;
                    }
                    else if (mbEndianess == "big_endian")
                    {
                        newSlave.encoding = 1;
                    }
                    else
                    {
                        AddErrorToGrid(Properties.Resources.Script_wrong_encoding, context.Start.Line);
                        return;
                    }
                }
                else if ((slaveiface == "gavin_rs485_ext1") || (slaveiface == "gavin_rs485_ext2"))
                {
                    // Gavin slaves take a slave id and a period but no endianness.
                    if (slaveiface == "gavin_rs485_ext1") newSlave.iface = 10;
                    else if (slaveiface == "gavin_rs485_ext2") newSlave.iface = 11;

                    newSlave.slave_id = Convert.ToByte(ifaceType[1]);
                    newSlave.period = Convert.ToByte(ifaceType[2]);
                    if (newSlave.period == 0)
                    {
                        AddErrorToGrid(Properties.Resources.Script_query_frequency_not_cero, context.Start.Line);
                        return;
                    }
                }
                else if (slaveiface == "ble")
                {
                    // A ble slave sets no slave id. The six MAC bytes fill ip[0] to ip[5], and the
                    // period after the address is not checked for 0.
                    newSlave.iface = 5;

                    string macAddress = ifaceType[1];

                    if (!FormMain.IsMACAddress(macAddress))
                    {
                        AddErrorToGrid(Properties.Resources.Script_ble_must_be_mac, context.Start.Line);
                        return;
                    }

                    // PhysicalAddress.Parse turns the validated MAC text into its bytes, which are
                    // copied in order.
                    byte[] mac = System.Net.NetworkInformation.PhysicalAddress.Parse(macAddress).GetAddressBytes();
                    newSlave.ip[0] = mac[0];
                    newSlave.ip[1] = mac[1];
                    newSlave.ip[2] = mac[2];
                    newSlave.ip[3] = mac[3];
                    newSlave.ip[4] = mac[4];
                    newSlave.ip[5] = mac[5];

                    newSlave.period = Convert.ToByte(ifaceType[2]);
                }
                else if ((slaveiface == "modbus_tcp_lan") || (slaveiface == "modbus_tcp_modem"))
                {
                    if (slaveiface == "modbus_tcp_lan") newSlave.iface = 1;
                    else if (slaveiface == "modbus_tcp_modem") newSlave.iface = 2;

                    string ip = ifaceType[1];

                    if (!FormMain.IsIPAddress(ip))
                    {
                        AddErrorToGrid(Properties.Resources.Script_ip_must_be_ip, context.Start.Line);
                        return;
                    }

                    // The address bytes fill ip[0] to ip[3] in order and the two spare bytes are
                    // zeroed. The items after the address are port, slave id, period and
                    // endianness.
                    byte[] dir = System.Net.IPAddress.Parse(ip).GetAddressBytes();
                    newSlave.ip[0] = dir[0];
                    newSlave.ip[1] = dir[1];
                    newSlave.ip[2] = dir[2];
                    newSlave.ip[3] = dir[3];
                    newSlave.ip[4] = 0;
                    newSlave.ip[5] = 0;

                    newSlave.port = Convert.ToUInt16(ifaceType[2]);
                    newSlave.slave_id = Convert.ToByte(ifaceType[3]);
                    newSlave.period = Convert.ToByte(ifaceType[4]);
                    if (newSlave.period == 0)
                    {
                        AddErrorToGrid(Properties.Resources.Script_query_frequency_not_cero, context.Start.Line);
                        return;
                    }

                    string mbEndianess = ifaceType[5];
                    if (mbEndianess == "little_endian")
                    {
                        newSlave.encoding = 0;
                    }
                    else if (mbEndianess == "big_endian")
                    {
                        newSlave.encoding = 1;
                    }
                    else
                    {
                        AddErrorToGrid(Properties.Resources.Script_wrong_encoding, context.Start.Line);
                        return;
                    }
                }
                else if ((slaveiface == "sdi12_ext1") || (slaveiface == "sdi12_ext2"))
                {
                    if (slaveiface == "sdi12_ext1") newSlave.iface = 6;
                    else if (slaveiface == "sdi12_ext2") newSlave.iface = 7;

                    string sdi12Address = ifaceType[1];
                    // The sdi12 address is the code of the first character, so a gives 97. Only
                    // ASCII digits and letters pass the check below, and any further characters
                    // are ignored.
                    newSlave.slave_id = (byte)sdi12Address[0];

                    // Only alphanumeric
                    if (!(((newSlave.slave_id >= 48) && (newSlave.slave_id <= 57)) ||
                        ((newSlave.slave_id >= 65) && (newSlave.slave_id <= 90)) ||
                        ((newSlave.slave_id >= 97) && (newSlave.slave_id <= 122))))
                    {
                        AddErrorToGrid(Properties.Resources.Script_sdi12_address_must_be_alphanumeric, context.Start.Line);
                        return;
                    }

                    // The period follows the address and, as for ble, is not checked for 0.
                    newSlave.period = Convert.ToByte(ifaceType[2]);
                }
                else
                {
                    AddErrorToGrid(Properties.Resources.Script_wrong_interface, context.Start.Line);
                    return;
                }

                slaves.Add(newSlave);
            }
            catch
            {
                AddErrorToGrid(Properties.Resources.Script_wrong_slave_definition, context.Start.Line);
                return;
            }
        }

        public override void ExitQUERYDEC([NotNull] valvarioCParser.QUERYDECContext context)    // Declaracion de consultas de esclavos
        {
            if (_finishedDeclarations)
            {
                AddErrorToGrid(Properties.Resources.Script_assignment_after_declarations, context.Start.Line);
                return;
            }

            int child_number;
            int child_queryParams;
            // Child positions shift with the optional keywords, as in variable declarations; the
            // settings sit four children after the name.
            bool storageIsPresent = (_varType & 0x80) != 0;
            bool classIsPresent = ((_varType & 0x03) | (_varType & 0x0C)) != 0;

            if (storageIsPresent & classIsPresent)
            {
                child_number = 3;
                child_queryParams = 7;
            }
            else if (storageIsPresent && !classIsPresent)
            {
                child_number = 2;
                child_queryParams = 6;
            }
            else if (!storageIsPresent & classIsPresent)
            {
                child_number = 2;
                child_queryParams = 6;
            }
            else
            {
                child_number = 1;
                child_queryParams = 5;
            }

            string queryName = context.children[child_number].GetText();

            byte varLength = 1;

            string[] query = context.children[child_queryParams].GetText().Split(',');

            // A scalar query declares a one-element variable through CompileQuery.
            CompileQuery(queryName, _varType, varLength, query, context.Start.Line);
        }

        public override void ExitQUERYDEC_ARRAY([NotNull] valvarioCParser.QUERYDEC_ARRAYContext context)    // Declaracion de consultas de esclavos array
        {
            if (_finishedDeclarations)
            {
                AddErrorToGrid(Properties.Resources.Script_assignment_after_declarations, context.Start.Line);
                return;
            }

            int child_number;
            int child_queryParams;
            bool storageIsPresent = (_varType & 0x80) != 0;
            bool classIsPresent = ((_varType & 0x03) | (_varType & 0x0C)) != 0;

            // For arrays the settings sit five children after the name, one more than for scalars
            // because of the size child.
            if (storageIsPresent & classIsPresent)
            {
                child_number = 3;
                child_queryParams = 8;
            }
            else if (storageIsPresent && !classIsPresent)
            {
                child_number = 2;
                child_queryParams = 7;
            }
            else if (!storageIsPresent & classIsPresent)
            {
                child_number = 2;
                child_queryParams = 7;
            }
            else
            {
                child_number = 1;
                child_queryParams = 6;
            }

            string queryName = context.children[child_number].GetText();

            byte varLength = 1;

            string[] query = context.children[child_queryParams].GetText().Split(',');

            // The size comes from the 1D size handler that ran as a child. A size below 1 is
            // reported, and the query still compiles with length 1.
            varLength = _arrayPosition;

            if (varLength < 1)
            {
                AddErrorToGrid(Properties.Resources.Script_wrong_array_size, context.Start.Line);
                varLength = 1;
            }

            CompileQuery(queryName, _varType, varLength, query, context.Start.Line);
        }

        public override void ExitASSIGNMENT_VAR([NotNull] valvarioCParser.ASSIGNMENT_VARContext context)  // Asignacion de variable
        {
            List<Instruction> qList = new List<Instruction>();

            // These checks run in order before the value is taken: not a constant, declared,
            // scalar, writable.
            string varName = context.children[0].GetText();

            // Check if variable is constant name and error, else check if variable name
            if (GetConstantFromName(varName) != null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_cant_modify_constant, varName), context.Start.Line);
                return;
            }

            Variable var = GetVariableFromName(varName);
            if (var == null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_exist, varName), context.Start.Line);
                return;
            }

            // Error check
            if (var.length > 1 && var.rows == 1)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_is_array, varName), context.Start.Line);
                return;
            }
            if (var.rows > 1)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_is_2Darray, varName), context.Start.Line);
                return;
            }
            if (var.Is_read_only)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_read_only, varName), context.Start.Line);
                return;
            }

            // For x = a + 1 the list becomes LD a, LDL 1, ADD, ST x: the value's code first, then
            // one store.
            qList.AddRange(_instructionsExp1[_expression1NestingLevel]);
            RemoveLastExpression1();
            // A bit alias stores through STBIT at the register and bit fixed when the alias was
            // declared.
            if (var.bit != -1)
                EmitSTBIT(qList, var, var.address, var.bit, var.name);
            else
                EmitST(qList, var, var.name);

            // Going through AddAssignmentInstructionsRange lets an assignment in a for update run
            // after the loop body.
            AddAssignmentInstructionsRange(qList);
        }

        public override void ExitASSIGNMENT_COMPOUND_VAR([NotNull] valvarioCParser.ASSIGNMENT_COMPOUND_VARContext context)  // Asignacion de variable
        {
            List<Instruction> qList = new List<Instruction>();

            string varName = context.children[0].GetText();
            // The operator child holds only the symbol, such as + for +=, and it picks the opcode
            // below.
            string comp_operator = context.children[1].GetText();

            // Check if variable is constant name and error, else check if variable name
            if (GetConstantFromName(varName) != null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_cant_modify_constant, varName), context.Start.Line);
                return;
            }

            Variable var = GetVariableFromName(varName);
            if (var == null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_exist, varName), context.Start.Line);
                return;
            }

            // Error check
            if (var.length > 1 && var.rows == 1)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_is_array, varName), context.Start.Line);
                return;
            }
            if (var.rows > 1)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_is_2Darray, varName), context.Start.Line);
                return;
            }
            if (var.Is_read_only)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_read_only, varName), context.Start.Line);
                return;
            }

            // x -= 4 becomes LD x, LDL 4, SUB, ST x: the current value is loaded first so it lies
            // below the right-hand value.
            EmitLD(qList, var, varName);
            qList.AddRange(_instructionsExp1[_expression1NestingLevel]);
            RemoveLastExpression1();

            if (comp_operator == "+") qList.Add(new Instruction((byte)Instruction.Opcodes.ADD, "ADD"));
            else if (comp_operator == "-") qList.Add(new Instruction((byte)Instruction.Opcodes.SUB, "SUB"));
            else if (comp_operator == "*") qList.Add(new Instruction((byte)Instruction.Opcodes.MUL, "MUL"));
            else if (comp_operator == "/") qList.Add(new Instruction((byte)Instruction.Opcodes.DIV, "DIV"));
            else if (comp_operator == "%") qList.Add(new Instruction((byte)Instruction.Opcodes.MOD, "MOD"));
            else if (comp_operator == "&") qList.Add(new Instruction((byte)Instruction.Opcodes.AND, "AND"));
            else if (comp_operator == "|") qList.Add(new Instruction((byte)Instruction.Opcodes.OR, "OR"));
            else if (comp_operator == "^") qList.Add(new Instruction((byte)Instruction.Opcodes.XOR, "XOR"));
            EmitST(qList, var, var.name);

            AddAssignmentInstructionsRange(qList);
        }

        public override void ExitASSIGNMENT_VARBIT([NotNull] valvarioCParser.ASSIGNMENT_VARBITContext context)    // Asignacion de bit
        {
            List<Instruction> qList = new List<Instruction>();

            string varName = context.children[0].GetText();

            // Check if variable is constant name and error, else check if variable name
            if (GetConstantFromName(varName) != null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_cant_modify_constant, varName), context.Start.Line);
                return;
            }

            Variable var = GetVariableFromName(varName);
            if (var == null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_exist, varName), context.Start.Line);
                return;
            }

            if (var.Is_read_only)  // Error check
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_read_only, varName), context.Start.Line);
                return;
            }

            int addr = var.address;

            // The bit after the dot may be a number or a constant name.
            string tempBit = context.children[2].GetText();
            if (!TryParseBit(tempBit, out int varBit))
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_wrong_bit, tempBit), context.Start.Line);
                return;
            }

            if (varBit >= var.Size_in_bits)  // Error
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_wrong_bit, tempBit), context.Start.Line);
                return;
            }
            // For example, bit 17 of a 32-bit variable at 10 is stored as bit 1 of register 11.
            while (varBit >= 16)
            {
                addr++;
                varBit -= 16;
            }

            qList.AddRange(_instructionsExp1[_expression1NestingLevel]);
            RemoveLastExpression1();
            EmitSTBIT(qList, var, addr, varBit, var.name);

            AddAssignmentInstructionsRange(qList);
        }

        public override void ExitASSIGNMENT_ARRAY([NotNull] valvarioCParser.ASSIGNMENT_ARRAYContext context)   // Asignacion de variable array
        {
            List<Instruction> qList = new List<Instruction>();

            string varName = context.children[0].GetText();

            // Check if variable is constant name and error, else check if variable name
            if (GetConstantFromName(varName) != null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_cant_modify_constant, varName), context.Start.Line);
                return;
            }

            Variable var = GetVariableFromName(varName);
            if (var == null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_exist, varName), context.Start.Line);
                return;
            }

            // Error check
            if (var.rows > 1)
            {
                AddErrorToGrid(
                    string.Format(Properties.Resources.Script_variable_is_2Darray, varName),
                    context.Start.Line);
                return;
            }
            if (var.Is_read_only)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_read_only, varName), context.Start.Line);
                return;
            }

            bool exp1NotInRange;
            try
            {
                // A literal index is checked here. If the text is not an integer, int.Parse
                // throws, and the index is treated as a runtime expression that gets wrapped with
                // MOD below.
                if (int.Parse(context.children[2].GetText()) >= var.length)
                {
                    AddErrorToGrid(string.Format(Properties.Resources.Script_array_index_bigger_than_length, var.length - 1), context.Start.Line);
                    return;
                }
                else
                {
                    exp1NotInRange = false;
                }
            }
            catch
            {
                exp1NotInRange = true;
            }

            // The value comes first and the index second: STI expects the index on top of the
            // stack and the value below it.
            qList.AddRange(_instructionsExp2[_expression2NestingLevel]);
            RemoveLastExpression2();

            qList.AddRange(_instructionsExp1[_expression1NestingLevel]);
            RemoveLastExpression1();

            // Because pointer is always exp1 and value to store is exp2
            if (exp1NotInRange) // exp1 wasn't a number, so we don't have validated it
            {
                // Non-literal indices are wrapped with MOD length. For example, index 7 in a
                // 5-element array reaches element 2. Literal indices were already checked above.
                qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                qList[qList.Count - 1].InstructionConstant((uint)var.length, "LDL " + var.length.ToString());
                qList.Add(new Instruction((byte)Instruction.Opcodes.MOD, "MOD"));
            }
            // For a[i] = 7 on a 5-element array the list is LDL 7, LD i, LDL 5, MOD, STI a.
            EmitSTI(qList, var, var.name);

            AddAssignmentInstructionsRange(qList);
        }

        public override void ExitASSIGNMENT_COMPOUND_ARRAY([NotNull] valvarioCParser.ASSIGNMENT_COMPOUND_ARRAYContext context)   // Asignacion de variable array
        {
            List<Instruction> qList = new List<Instruction>();

            string varName = context.children[0].GetText();
            // In this rule the operator is child 4, after the name and the bracketed index.
            string comp_operator = context.children[4].GetText();

            // Check if variable is constant name and error, else check if variable name
            if (GetConstantFromName(varName) != null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_cant_modify_constant, varName), context.Start.Line);
                return;
            }

            Variable var = GetVariableFromName(varName);
            if (var == null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_exist, varName), context.Start.Line);
                return;
            }

            // Error check
            if (var.length == 1)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_array, varName), context.Start.Line);
                return;
            }
            if (var.rows > 1)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_is_2Darray, varName), context.Start.Line);
                return;
            }
            if (var.Is_read_only)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_read_only, varName), context.Start.Line);
                return;
            }

            bool exp1NotInRange;
            try
            {
                if (int.Parse(context.children[2].GetText()) >= var.length)
                {
                    AddErrorToGrid(string.Format(Properties.Resources.Script_array_index_bigger_than_length, var.length - 1), context.Start.Line);
                    return;
                }
                else
                {
                    exp1NotInRange = false;
                }
            }
            catch
            {
                exp1NotInRange = true;
            }

            qList.AddRange(_instructionsExp1[_expression1NestingLevel]);
            RemoveLastExpression1();

            // Because pointer is always exp1 and value to store is exp2
            if (exp1NotInRange) // exp1 wasn't a number, so we don't have validated it
            {
                qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                qList[qList.Count - 1].InstructionConstant((uint)var.length, "LDL " + var.length.ToString());
                qList.Add(new Instruction((byte)Instruction.Opcodes.MOD, "MOD"));
            }

            // CP copies the index: one copy feeds LDI for the current element value, and the other
            // stays for the final STI. After the operator is applied, FLIP reorders the top two
            // entries so that STI finds the index and the value in the order it expects.
            qList.Add(new Instruction((byte)Instruction.Opcodes.CP, "CP"));
            EmitLDI(qList, var, varName);
            qList.AddRange(_instructionsExp2[_expression2NestingLevel]);
            RemoveLastExpression2();
            // For a[i] += 5 the stack goes [i], [i,i] after CP, [i,old] after LDI, [i,old,5],
            // [i,new] after ADD and [new,i] after FLIP, which STI consumes.
            if (comp_operator == "+") qList.Add(new Instruction((byte)Instruction.Opcodes.ADD, "ADD"));
            else if (comp_operator == "-") qList.Add(new Instruction((byte)Instruction.Opcodes.SUB, "SUB"));
            else if (comp_operator == "*") qList.Add(new Instruction((byte)Instruction.Opcodes.MUL, "MUL"));
            else if (comp_operator == "/") qList.Add(new Instruction((byte)Instruction.Opcodes.DIV, "DIV"));
            else if (comp_operator == "%") qList.Add(new Instruction((byte)Instruction.Opcodes.MOD, "MOD"));
            else if (comp_operator == "&") qList.Add(new Instruction((byte)Instruction.Opcodes.AND, "AND"));
            else if (comp_operator == "|") qList.Add(new Instruction((byte)Instruction.Opcodes.OR, "OR"));
            else if (comp_operator == "^") qList.Add(new Instruction((byte)Instruction.Opcodes.XOR, "XOR"));
            qList.Add(new Instruction((byte)Instruction.Opcodes.FLIP, "FLIP"));
            EmitSTI(qList, var, var.name);

            AddAssignmentInstructionsRange(qList);
        }

        public override void ExitASSIGNMENT_ARRAY2D([NotNull] valvarioCParser.ASSIGNMENT_ARRAY2DContext context)   // Asignacion de variable array
        {
            List<Instruction> qList = new List<Instruction>();

            string varName = context.children[0].GetText();

            // Check if variable is constant name and error, else check if variable name
            if (GetConstantFromName(varName) != null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_cant_modify_constant, varName), context.Start.Line);
                return;
            }

            Variable var = GetVariableFromName(varName);
            if (var == null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_exist, varName), context.Start.Line);
                return;
            }

            // Error check
            if (var.rows == 1 || var.length == 1)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_2Darray, varName), context.Start.Line);
                return;
            }
            if (var.Is_read_only)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_read_only, varName), context.Start.Line);
                return;
            }

            bool exp1NotInRange;
            try
            {
                // The row is child 2 and the column is child 4; each literal index is checked
                // against its own dimension.
                if (int.Parse(context.children[2].GetText()) >= var.rows)
                {
                    AddErrorToGrid(Properties.Resources.Script_array_index_bigger_than_rows, context.Start.Line);
                    return;
                }
                else
                {
                    exp1NotInRange = false;
                }
            }
            catch
            {
                exp1NotInRange = true;
            }
            bool exp2NotInRange;
            try
            {
                if (int.Parse(context.children[4].GetText()) >= var.columns)
                {
                    AddErrorToGrid(Properties.Resources.Script_array_index_bigger_than_columns, context.Start.Line);
                    return;
                }
                else
                {
                    exp2NotInRange = false;
                }
            }
            catch
            {
                exp2NotInRange = true;
            }

            // For 2D assignment, the value from _instructionsExp3 is pushed first, then the
            // column, then the row. The row times columns plus column becomes the index on top of
            // the stack for STI.
            qList.AddRange(_instructionsExp3);

            // The column is pushed before the row, so the row is on top when it is multiplied by
            // the column count.
            qList.AddRange(_instructionsExp2[_expression2NestingLevel]);
            RemoveLastExpression2();

            // An index that was not a literal number could not be checked at compile time. MOD by
            // the dimension keeps it inside the array. For example, column 6 with 4 columns
            // becomes 2.
            if (exp2NotInRange)
            {
                qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                qList[qList.Count - 1].InstructionConstant((uint)var.columns, "LDL " + var.columns.ToString());
                qList.Add(new Instruction((byte)Instruction.Opcodes.MOD, "MOD"));
            }

            qList.AddRange(_instructionsExp1[_expression1NestingLevel]);
            RemoveLastExpression1();

            if (exp1NotInRange)
            {
                qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                qList[qList.Count - 1].InstructionConstant((uint)var.rows, "LDL " + var.rows.ToString());
                qList.Add(new Instruction((byte)Instruction.Opcodes.MOD, "MOD"));
            }

            // The flat index is row * columns + column. For example, in a 3x4 array, element
            // [2][1] is 2*4 + 1 = 9.
            qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
            qList[qList.Count - 1].InstructionConstant((uint)var.columns, "LDL " + var.columns.ToString());

            qList.Add(new Instruction((byte)Instruction.Opcodes.MUL, "MUL"));
            qList.Add(new Instruction((byte)Instruction.Opcodes.ADD, "ADD"));

            EmitSTI(qList, var, var.name);

            AddAssignmentInstructionsRange(qList);
        }

        public override void ExitASSIGNMENT_COMPOUND_ARRAY2D([NotNull] valvarioCParser.ASSIGNMENT_COMPOUND_ARRAY2DContext context)   // Asignacion de variable array
        {
            List<Instruction> qList = new List<Instruction>();

            string varName = context.children[0].GetText();
            string comp_operator = context.children[6].GetText();

            // Check if variable is constant name and error, else check if variable name
            if (GetConstantFromName(varName) != null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_cant_modify_constant, varName), context.Start.Line);
                return;
            }

            Variable var = GetVariableFromName(varName);
            if (var == null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_exist, varName), context.Start.Line);
                return;
            }

            // Error check
            if (var.rows == 1 || var.length == 1)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_2Darray, varName), context.Start.Line);
                return;
            }
            if (var.Is_read_only)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_read_only, varName), context.Start.Line);
                return;
            }

            bool exp1NotInRange;
            try
            {
                if (int.Parse(context.children[2].GetText()) >= var.rows)
                {
                    AddErrorToGrid(Properties.Resources.Script_array_index_bigger_than_rows, context.Start.Line);
                    return;
                }
                else
                {
                    exp1NotInRange = false;
                }
            }
            catch
            {
                exp1NotInRange = true;
            }
            bool exp2NotInRange;
            try
            {
                if (int.Parse(context.children[4].GetText()) >= var.columns)
                {
                    AddErrorToGrid(Properties.Resources.Script_array_index_bigger_than_columns, context.Start.Line);
                    return;
                }
                else
                {
                    exp2NotInRange = false;
                }
            }
            catch
            {
                exp2NotInRange = true;
            }

            qList.AddRange(_instructionsExp2[_expression2NestingLevel]);
            RemoveLastExpression2();

            if (exp2NotInRange)
            {
                qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                qList[qList.Count - 1].InstructionConstant((uint)var.columns, "LDL " + var.columns.ToString());
                qList.Add(new Instruction((byte)Instruction.Opcodes.MOD, "MOD"));
            }

            qList.AddRange(_instructionsExp1[_expression1NestingLevel]);
            RemoveLastExpression1();

            if (exp1NotInRange)
            {
                qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                qList[qList.Count - 1].InstructionConstant((uint)var.rows, "LDL " + var.rows.ToString());
                qList.Add(new Instruction((byte)Instruction.Opcodes.MOD, "MOD"));
            }

            qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
            qList[qList.Count - 1].InstructionConstant((uint)var.columns, "LDL " + var.columns.ToString());

            qList.Add(new Instruction((byte)Instruction.Opcodes.MUL, "MUL"));
            qList.Add(new Instruction((byte)Instruction.Opcodes.ADD, "ADD"));

            qList.Add(new Instruction((byte)Instruction.Opcodes.CP, "CP"));
            EmitLDI(qList, var, varName);
            // The right-hand value of a 2D compound assignment is taken from _instructionsExp3,
            // after the element has been loaded through the copied index.
            qList.AddRange(_instructionsExp3);
            if (comp_operator == "+") qList.Add(new Instruction((byte)Instruction.Opcodes.ADD, "ADD"));
            else if (comp_operator == "-") qList.Add(new Instruction((byte)Instruction.Opcodes.SUB, "SUB"));
            else if (comp_operator == "*") qList.Add(new Instruction((byte)Instruction.Opcodes.MUL, "MUL"));
            else if (comp_operator == "/") qList.Add(new Instruction((byte)Instruction.Opcodes.DIV, "DIV"));
            else if (comp_operator == "%") qList.Add(new Instruction((byte)Instruction.Opcodes.MOD, "MOD"));
            else if (comp_operator == "&") qList.Add(new Instruction((byte)Instruction.Opcodes.AND, "AND"));
            else if (comp_operator == "|") qList.Add(new Instruction((byte)Instruction.Opcodes.OR, "OR"));
            else if (comp_operator == "^") qList.Add(new Instruction((byte)Instruction.Opcodes.XOR, "XOR"));
            qList.Add(new Instruction((byte)Instruction.Opcodes.FLIP, "FLIP"));
            EmitSTI(qList, var, var.name);

            AddAssignmentInstructionsRange(qList);
        }

        public override void ExitASSIGNMENT_ARRAYBIT([NotNull] valvarioCParser.ASSIGNMENT_ARRAYBITContext context)  // Asignacion de bit de array
        {
            List<Instruction> qList = new List<Instruction>();

            string varName = context.children[0].GetText();

            // Check if variable is constant name and error, else check if variable name
            if (GetConstantFromName(varName) != null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_cant_modify_constant, varName), context.Start.Line);
                return;
            }

            Variable var = GetVariableFromName(varName);
            if (var == null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_exist, varName), context.Start.Line);
                return;
            }

            // Error check
            if (var.length == 1)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_array, varName), context.Start.Line);
                return;
            }
            else if (var.rows > 1)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_is_2Darray, varName), context.Start.Line);
                return;
            }

            if (var.Is_read_only)  // Error
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_read_only, varName), context.Start.Line);
                return;
            }

            int addr = var.address;

            string tempBit = context.children[5].GetText();
            if (!TryParseBit(tempBit, out int varBit))
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_wrong_bit, tempBit), context.Start.Line);
                return;
            }

            if (varBit >= var.Size_in_bits)  // Error
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_wrong_bit, tempBit), context.Start.Line);
                return;
            }
            while (varBit >= 16)
            {
                addr++;
                varBit -= 16;
            }

            // Error check
            bool exp0NotInRange;
            try
            {
                if (int.Parse(context.children[2].GetText()) >= var.length)
                {
                    AddErrorToGrid(string.Format(Properties.Resources.Script_array_index_bigger_than_length, var.length - 1), context.Start.Line);
                    return;
                }
                else
                {
                    exp0NotInRange = false;
                }
            }
            catch
            {
                exp0NotInRange = true;
            }

            qList.AddRange(_instructionsExp2[_expression2NestingLevel]);
            RemoveLastExpression2();

            qList.AddRange(_instructionsExp1[_expression1NestingLevel]);
            RemoveLastExpression1();

            if (exp0NotInRange) // exp1 wasn't a number, so we don't have validated it
            {
                qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                qList[qList.Count - 1].InstructionConstant((uint)var.length, "LDL " + var.length.ToString());
                qList.Add(new Instruction((byte)Instruction.Opcodes.MOD, "MOD"));
            }

            EmitSTBITI(qList, var, addr, varBit, var.name);

            AddAssignmentInstructionsRange(qList);
        }

        public override void ExitASSIGNMENT_ARRAYBIT2D([NotNull] valvarioCParser.ASSIGNMENT_ARRAYBIT2DContext context)  // Asignacion de bit de array
        {
            List<Instruction> qList = new List<Instruction>();

            string varName = context.children[0].GetText();

            // Check if variable is constant name and error, else check if variable name
            if (GetConstantFromName(varName) != null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_cant_modify_constant, varName), context.Start.Line);
                return;
            }

            Variable var = GetVariableFromName(varName);
            if (var == null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_exist, varName), context.Start.Line);
                return;
            }


            // Error check
            if (var.rows == 1 || var.length == 1)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_2Darray, varName), context.Start.Line);
                return;
            }

            if (var.Is_read_only)  // Error
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_read_only, varName), context.Start.Line);
                return;
            }

            int addr = var.address;

            string tempBit = context.children[7].GetText();
            if (!TryParseBit(tempBit, out int varBit))
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_wrong_bit, tempBit), context.Start.Line);
                return;
            }

            if (varBit >= var.Size_in_bits)  // Error
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_wrong_bit, tempBit), context.Start.Line);
                return;
            }
            while (varBit >= 16)
            {
                addr++;
                varBit -= 16;
            }

            bool exp1NotInRange;
            try
            {
                if (int.Parse(context.children[2].GetText()) >= var.rows)
                {
                    AddErrorToGrid(Properties.Resources.Script_array_index_bigger_than_rows, context.Start.Line);
                    return;
                }
                else
                {
                    exp1NotInRange = false;
                }
            }
            catch
            {
                exp1NotInRange = true;
            }
            bool exp2NotInRange;
            try
            {
                if (int.Parse(context.children[4].GetText()) >= var.columns)
                {
                    AddErrorToGrid(Properties.Resources.Script_array_index_bigger_than_columns, context.Start.Line);
                    return;
                }
                else
                {
                    exp2NotInRange = false;
                }
            }
            catch
            {
                exp2NotInRange = true;
            }

            qList.AddRange(_instructionsExp3);
            qList.AddRange(_instructionsExp2[_expression2NestingLevel]);
            RemoveLastExpression2();

            if (exp2NotInRange)
            {
                qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                qList[qList.Count - 1].InstructionConstant((uint)var.columns, "LDL " + var.columns.ToString());
                qList.Add(new Instruction((byte)Instruction.Opcodes.MOD, "MOD"));
            }

            qList.AddRange(_instructionsExp1[_expression1NestingLevel]);
            RemoveLastExpression1();

            if (exp1NotInRange)
            {
                qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                qList[qList.Count - 1].InstructionConstant((uint)var.rows, "LDL " + var.rows.ToString());
                qList.Add(new Instruction((byte)Instruction.Opcodes.MOD, "MOD"));
            }

            qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
            qList[qList.Count - 1].InstructionConstant((uint)var.columns, "LDL " + var.columns.ToString());

            qList.Add(new Instruction((byte)Instruction.Opcodes.MUL, "MUL"));
            qList.Add(new Instruction((byte)Instruction.Opcodes.ADD, "ADD"));

            EmitSTBITI(qList, var, addr, varBit, var.name);

            AddAssignmentInstructionsRange(qList);
        }

        public override void ExitVAR_POST_INCREMENT([NotNull] valvarioCParser.VAR_POST_INCREMENTContext context)  // Post incremento de variable
        {
            List<Instruction> qList = new List<Instruction>();

            string varName = context.children[0].GetText();
            string comp_operator = context.children[1].GetText();

            // Check if variable isn't constant name and error, else check if variable name
            if (GetConstantFromName(varName) != null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_cant_modify_constant, varName), context.Start.Line);
                return;
            }

            Variable var = GetVariableFromName(varName);
            if (var == null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_exist, varName), context.Start.Line);
                return;
            }

            if (var.Is_read_only)  // Error
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_read_only, varName), context.Start.Line);
                return;
            }

            EmitLD(qList, var, varName);

            // When the increment is used as a value, CP keeps the original value on the stack
            // before the increment. The expression therefore yields the value from before the
            // change.
            if (_compilingIncrementExpression)
                qList.Add(new Instruction((byte)Instruction.Opcodes.CP, "CP"));

            qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
            qList[qList.Count - 1].InstructionConstant((uint)1, "LDL 1");
            if (comp_operator == "++") qList.Add(new Instruction((byte)Instruction.Opcodes.ADD, "ADD"));
            else qList.Add(new Instruction((byte)Instruction.Opcodes.SUB, "SUB"));
            EmitST(qList, var, var.name);

            AddAssignmentInstructionsRange(qList);
        }

        public override void ExitARRAY_POST_INCREMENT([NotNull] valvarioCParser.ARRAY_POST_INCREMENTContext context)  // Post incremento de variable de array
        {
            List<Instruction> qList = new List<Instruction>();

            string varName = context.children[0].GetText();
            string comp_operator = context.children[4].GetText();

            // Check if variable isn't constant name and error, else check if variable name        
            if (GetConstantFromName(varName) != null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_cant_modify_constant, varName), context.Start.Line);
                return;
            }

            Variable var = GetVariableFromName(varName);
            if (var == null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_exist, varName), context.Start.Line);
                return;
            }

            if (var.Is_read_only)  // Error
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_read_only, varName), context.Start.Line);
                return;
            }

            int addr = var.address;

            // Error check
            bool exp0NotInRange;
            try
            {
                if (int.Parse(context.children[2].GetText()) >= var.length)
                {
                    AddErrorToGrid(string.Format(Properties.Resources.Script_array_index_bigger_than_length, var.length - 1), context.Start.Line);
                    return;
                }
                else
                {
                    exp0NotInRange = false;
                }
            }
            catch
            {
                exp0NotInRange = true;
            }

            qList.AddRange(_instructionsExp1[_expression1NestingLevel]);
            RemoveLastExpression1();

            if (exp0NotInRange) // exp1 wasn't a number, so we don't have validated it
            {
                qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                qList[qList.Count - 1].InstructionConstant((uint)var.length, "LDL " + var.length.ToString());
                qList.Add(new Instruction((byte)Instruction.Opcodes.MOD, "MOD"));
            }

            // In a value context, the old element value is loaded and FLIPped under the index. It
            // stays on the stack as the expression result after STI.
            if (_compilingIncrementExpression)
            {
                qList.Add(new Instruction((byte)Instruction.Opcodes.CP, "CP"));
                EmitLDI(qList, var, varName);
                qList.Add(new Instruction((byte)Instruction.Opcodes.FLIP, "FLIP"));
            }

            qList.Add(new Instruction((byte)Instruction.Opcodes.CP, "CP"));
            EmitLDI(qList, var, varName);
            qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
            qList[qList.Count - 1].InstructionConstant((uint)1, "LDL 1");
            if (comp_operator == "++") qList.Add(new Instruction((byte)Instruction.Opcodes.ADD, "ADD"));
            else qList.Add(new Instruction((byte)Instruction.Opcodes.SUB, "SUB"));
            qList.Add(new Instruction((byte)Instruction.Opcodes.FLIP, "FLIP"));
            EmitSTI(qList, var, var.name);

            AddAssignmentInstructionsRange(qList);
        }

        public override void ExitARRAY2D_POST_INCREMENT([NotNull] valvarioCParser.ARRAY2D_POST_INCREMENTContext context)  // Post incremento de variable de array
        {
            List<Instruction> qList = new List<Instruction>();

            string varName = context.children[0].GetText();
            string comp_operator = context.children[6].GetText();

            // Check if variable isn't constant name and error, else check if variable name
            if (GetConstantFromName(varName) != null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_cant_modify_constant, varName), context.Start.Line);
                return;
            }

            Variable var = GetVariableFromName(varName);
            if (var == null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_exist, varName), context.Start.Line);
                return;
            }

            if (var.Is_read_only)  // Error
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_read_only, varName), context.Start.Line);
                return;
            }

            int addr = var.address;

            // Error check
            bool exp1NotInRange;
            try
            {
                if (int.Parse(context.children[2].GetText()) >= var.rows)
                {
                    AddErrorToGrid(Properties.Resources.Script_array_index_bigger_than_rows, context.Start.Line);
                    return;
                }
                else
                {
                    exp1NotInRange = false;
                }
            }
            catch
            {
                exp1NotInRange = true;
            }
            bool exp2NotInRange;
            try
            {
                if (int.Parse(context.children[4].GetText()) >= var.columns)
                {
                    AddErrorToGrid(Properties.Resources.Script_array_index_bigger_than_columns, context.Start.Line);
                    return;
                }
                else
                {
                    exp2NotInRange = false;
                }
            }
            catch
            {
                exp2NotInRange = true;
            }

            qList.AddRange(_instructionsExp2[_expression2NestingLevel]);
            RemoveLastExpression2();

            if (exp2NotInRange) // exp2 wasn't a number, so we don't have validated it
            {
                qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                qList[qList.Count - 1].InstructionConstant((uint)var.columns, "LDL " + var.columns.ToString());
                qList.Add(new Instruction((byte)Instruction.Opcodes.MOD, "MOD"));
            }

            qList.AddRange(_instructionsExp1[_expression1NestingLevel]);
            RemoveLastExpression1();

            if (exp1NotInRange) // exp1 wasn't a number, so we don't have validated it
            {
                qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                qList[qList.Count - 1].InstructionConstant((uint)var.rows, "LDL " + var.rows.ToString());
                qList.Add(new Instruction((byte)Instruction.Opcodes.MOD, "MOD"));
            }

            qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
            qList[qList.Count - 1].InstructionConstant((uint)var.columns, "LDL " + var.columns.ToString());

            qList.Add(new Instruction((byte)Instruction.Opcodes.MUL, "MUL"));
            qList.Add(new Instruction((byte)Instruction.Opcodes.ADD, "ADD"));

            if (_compilingIncrementExpression)
            {
                qList.Add(new Instruction((byte)Instruction.Opcodes.CP, "CP"));
                EmitLDI(qList, var, varName);
                qList.Add(new Instruction((byte)Instruction.Opcodes.FLIP, "FLIP"));
            }

            qList.Add(new Instruction((byte)Instruction.Opcodes.CP, "CP"));
            EmitLDI(qList, var, varName);
            qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
            qList[qList.Count - 1].InstructionConstant((uint)1, "LDL 1");
            if (comp_operator == "++") qList.Add(new Instruction((byte)Instruction.Opcodes.ADD, "ADD"));
            else qList.Add(new Instruction((byte)Instruction.Opcodes.SUB, "SUB"));
            qList.Add(new Instruction((byte)Instruction.Opcodes.FLIP, "FLIP"));
            EmitSTI(qList, var, var.name);

            AddAssignmentInstructionsRange(qList);
        }

        public override void ExitVAR_PRE_INCREMENT([NotNull] valvarioCParser.VAR_PRE_INCREMENTContext context)  // Pre incremento de variable
        {
            List<Instruction> qList = new List<Instruction>();

            string varName = context.children[1].GetText();
            string comp_operator = context.children[0].GetText();

            // Check if variable isn't constant name and error, else check if variable name
            if (GetConstantFromName(varName) != null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_cant_modify_constant, varName), context.Start.Line);
                return;
            }

            Variable var = GetVariableFromName(varName);
            if (var == null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_exist, varName), context.Start.Line);
                return;
            }

            if (var.Is_read_only)  // Error
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_read_only, varName), context.Start.Line);
                return;
            }

            EmitLD(qList, var, varName);
            qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
            qList[qList.Count - 1].InstructionConstant((uint)1, "LDL 1");
            if (comp_operator == "++") qList.Add(new Instruction((byte)Instruction.Opcodes.ADD, "ADD"));
            else qList.Add(new Instruction((byte)Instruction.Opcodes.SUB, "SUB"));
            // For pre-increment in a value context, CP duplicates the already updated value, so
            // one copy is stored and one is left as the result.
            if (_compilingIncrementExpression)
                qList.Add(new Instruction((byte)Instruction.Opcodes.CP, "CP"));
            EmitST(qList, var, var.name);
            AddAssignmentInstructionsRange(qList);
        }

        public override void ExitARRAY_PRE_INCREMENT([NotNull] valvarioCParser.ARRAY_PRE_INCREMENTContext context)  // Pre incremento de variable de array
        {
            List<Instruction> qList = new List<Instruction>();

            string varName = context.children[1].GetText();
            string comp_operator = context.children[0].GetText();

            // Check if variable isn't constant name and error, else check if variable name
            if (GetConstantFromName(varName) != null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_cant_modify_constant, varName), context.Start.Line);
                return;
            }

            Variable var = GetVariableFromName(varName);
            if (var == null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_exist, varName), context.Start.Line);
                return;
            }

            if (var.Is_read_only)  // Error
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_read_only, varName), context.Start.Line);
                return;
            }

            int addr = var.address;

            // Error check
            bool exp2NotInRange;
            try
            {
                if (int.Parse(context.children[3].GetText()) >= var.length)
                {
                    AddErrorToGrid(string.Format(Properties.Resources.Script_array_index_bigger_than_length, var.length - 1), context.Start.Line);
                    return;
                }
                else
                {
                    exp2NotInRange = false;
                }
            }
            catch
            {
                exp2NotInRange = true;
            }

            qList.AddRange(_instructionsExp1[_expression1NestingLevel]);
            RemoveLastExpression1();

            if (exp2NotInRange) // exp1 wasn't a number, so we don't have validated it
            {
                qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                qList[qList.Count - 1].InstructionConstant((uint)var.length, "LDL " + var.length.ToString());
                qList.Add(new Instruction((byte)Instruction.Opcodes.MOD, "MOD"));
            }

            // The extra CP keeps a copy of the index. After STI, that copy feeds the LDI at the
            // end, which reloads the updated element as the expression result.
            if (_compilingIncrementExpression)
                qList.Add(new Instruction((byte)Instruction.Opcodes.CP, "CP"));

            qList.Add(new Instruction((byte)Instruction.Opcodes.CP, "CP"));
            EmitLDI(qList, var, varName);
            qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
            qList[qList.Count - 1].InstructionConstant((uint)1, "LDL 1");
            if (comp_operator == "++") qList.Add(new Instruction((byte)Instruction.Opcodes.ADD, "ADD"));
            else qList.Add(new Instruction((byte)Instruction.Opcodes.SUB, "SUB"));
            qList.Add(new Instruction((byte)Instruction.Opcodes.FLIP, "FLIP"));
            EmitSTI(qList, var, var.name);

            if (_compilingIncrementExpression)
                EmitLDI(qList, var, varName);

            AddAssignmentInstructionsRange(qList);
        }

        public override void ExitARRAY2D_PRE_INCREMENT([NotNull] valvarioCParser.ARRAY2D_PRE_INCREMENTContext context)  // Pre incremento de variable de array
        {
            List<Instruction> qList = new List<Instruction>();

            string varName = context.children[1].GetText();
            string comp_operator = context.children[0].GetText();

            // Check if variable isn't constant name and error, else check if variable name
            if (GetConstantFromName(varName) != null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_cant_modify_constant, varName), context.Start.Line);
                return;
            }

            Variable var = GetVariableFromName(varName);
            if (var == null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_exist, varName), context.Start.Line);
                return;
            }

            if (var.Is_read_only)  // Error
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_read_only, varName), context.Start.Line);
                return;
            }

            int addr = var.address;

            // Error check
            bool exp1NotInRange;
            try
            {
                if (int.Parse(context.children[2].GetText()) >= var.rows)
                {
                    AddErrorToGrid(Properties.Resources.Script_array_index_bigger_than_rows, context.Start.Line);
                    return;
                }
                else
                {
                    exp1NotInRange = false;
                }
            }
            catch
            {
                exp1NotInRange = true;
            }
            bool exp2NotInRange;
            try
            {
                if (int.Parse(context.children[4].GetText()) >= var.columns)
                {
                    AddErrorToGrid(Properties.Resources.Script_array_index_bigger_than_columns, context.Start.Line);
                    return;
                }
                else
                {
                    exp2NotInRange = false;
                }
            }
            catch
            {
                exp2NotInRange = true;
            }

            qList.AddRange(_instructionsExp2[_expression2NestingLevel]);
            RemoveLastExpression2();

            if (exp2NotInRange) // exp1 wasn't a number, so we don't have validated it
            {
                qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                qList[qList.Count - 1].InstructionConstant((uint)var.columns, "LDL " + var.columns.ToString());
                qList.Add(new Instruction((byte)Instruction.Opcodes.MOD, "MOD"));
            }

            qList.AddRange(_instructionsExp1[_expression1NestingLevel]);
            RemoveLastExpression1();

            if (exp1NotInRange) // exp1 wasn't a number, so we don't have validated it
            {
                qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                qList[qList.Count - 1].InstructionConstant((uint)var.rows, "LDL " + var.rows.ToString());
                qList.Add(new Instruction((byte)Instruction.Opcodes.MOD, "MOD"));
            }

            qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
            qList[qList.Count - 1].InstructionConstant((uint)var.columns, "LDL " + var.columns.ToString());

            qList.Add(new Instruction((byte)Instruction.Opcodes.MUL, "MUL"));
            qList.Add(new Instruction((byte)Instruction.Opcodes.ADD, "ADD"));

            if (_compilingIncrementExpression)
                qList.Add(new Instruction((byte)Instruction.Opcodes.CP, "CP"));

            qList.Add(new Instruction((byte)Instruction.Opcodes.CP, "CP"));
            EmitLDI(qList, var, varName);
            qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
            qList[qList.Count - 1].InstructionConstant((uint)1, "LDL 1");
            if (comp_operator == "++") qList.Add(new Instruction((byte)Instruction.Opcodes.ADD, "ADD"));
            else qList.Add(new Instruction((byte)Instruction.Opcodes.SUB, "SUB"));
            qList.Add(new Instruction((byte)Instruction.Opcodes.FLIP, "FLIP"));
            EmitSTI(qList, var, var.name);

            if (_compilingIncrementExpression)
                EmitLDI(qList, var, varName);

            AddAssignmentInstructionsRange(qList);
        }

        public override void EnterVALUE_EXPRESSION_INCREMENT([NotNull] valvarioCParser.VALUE_EXPRESSION_INCREMENTContext context)
        {
            _compilingIncrementExpression = true;
        }

        public override void ExitVALUE_EXPRESSION_INCREMENT([NotNull] valvarioCParser.VALUE_EXPRESSION_INCREMENTContext context)
        {
            _compilingIncrementExpression = false;
        }

        public override void EnterEXPRESSION1([NotNull] valvarioCParser.EXPRESSION1Context context)  // Expresiones anidadas 
        {
            // Buffers for each nesting level are kept and reused. A reused level is cleared on
            // entry, so leftover instructions from an earlier expression are not carried over.
            _expression1NestingLevel++;
            if (_expression1NestingLevel >= _instructionsExp1.Count)
            {
                _instructionsExp1.Add(new List<Instruction>());
                _compilingExpresion1.Add(false);
            }
            else
            {
                _instructionsExp1[_expression1NestingLevel].Clear();
            }
            _compilingExpresion1[_expression1NestingLevel] = true;
        }

        public override void ExitEXPRESSION1([NotNull] valvarioCParser.EXPRESSION1Context context)
        {
            _compilingExpresion1[_expression1NestingLevel] = false;
        }

        public override void EnterEXPRESSION2([NotNull] valvarioCParser.EXPRESSION2Context context)  // expresiones anidadas 
        {
            _expression2NestingLevel++;
            if (_expression2NestingLevel >= _instructionsExp2.Count)
            {
                _instructionsExp2.Add(new List<Instruction>());
                _compilingExpresion2.Add(false);
            }
            else
            {
                _instructionsExp2[_expression2NestingLevel].Clear();
            }
            _compilingExpresion2[_expression2NestingLevel] = true;
        }

        public override void ExitEXPRESSION2([NotNull] valvarioCParser.EXPRESSION2Context context)
        {
            _compilingExpresion2[_expression2NestingLevel] = false;
        }

        public override void EnterEXPRESSION3([NotNull] valvarioCParser.EXPRESSION3Context context)  // para expresiones que no se anidan con otras en grupo de bifurcaciones  
        {
            _instructionsExp3.Clear();
            _compilingExpresion3 = true;
        }
        public override void ExitEXPRESSION3([NotNull] valvarioCParser.EXPRESSION3Context context)
        {
            _compilingExpresion3 = false;
        }

        public override void ExitARRAY_1D_LITERAL([NotNull] valvarioCParser.ARRAY_1D_LITERALContext context)
        {
            int array_size;
            // Aliases may use index 0. Declarations need a size of at least 1, and 1D arrays are
            // limited to 100 elements.
            int min_size = 1;
            if (_compilingAlias)
                min_size = 0;

            try
            {
                array_size = int.Parse(context.children[1].GetText());
                if (array_size < min_size || array_size > 100)
                {
                    AddErrorToGrid(Properties.Resources.Script_wrong_array_size, context.Start.Line);
                    return;
                }
            }
            catch
            {
                AddErrorToGrid(Properties.Resources.Script_wrong_array_size, context.Start.Line);
                return;
            }
            _arrayPosition = (byte)array_size;
            _arrayRows = 1;
            _arrayColumns = _arrayPosition;
        }

        public override void ExitARRAY_1D_CONSTANT([NotNull] valvarioCParser.ARRAY_1D_CONSTANTContext context)
        {
            string constantName = context.children[1].GetText();
            Constant constant = GetConstantFromName(constantName);

            if (constant == null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_const_not_declared, constantName), context.Start.Line);
                return;
            }

            int array_size;
            int min_size = 1;
            if (_compilingAlias)
                min_size = 0;
            try
            {
                array_size = int.Parse(constant.text);
                if (array_size < min_size || array_size > 100)
                {
                    AddErrorToGrid(Properties.Resources.Script_wrong_array_size, context.Start.Line);
                    return;
                }
            }
            catch
            {
                AddErrorToGrid(Properties.Resources.Script_wrong_array_size, context.Start.Line);
                return;
            }
            _arrayPosition = (byte)array_size;
            _arrayRows = 1;
            _arrayColumns = _arrayPosition;
        }

        public override void ExitARRAY_2D_LITERAL_LITERAL([NotNull] valvarioCParser.ARRAY_2D_LITERAL_LITERALContext context)
        {
            int min_size = 1;
            if (_compilingAlias)
                min_size = 0;

            try
            {
                _arrayRows = byte.Parse(context.children[1].GetText());
                _arrayColumns = byte.Parse(context.children[3].GetText());
                // 2D arrays are limited to 10 by 10.
                if (_arrayRows < min_size || _arrayRows > 10 || _arrayColumns < min_size || _arrayColumns > 10)  // 10x10 limit for 2D arrays
                {
                    AddErrorToGrid(Properties.Resources.Script_wrong_array_size, context.Start.Line);
                    return;
                }
            }
            catch
            {
                AddErrorToGrid(Properties.Resources.Script_wrong_array_size, context.Start.Line);
                return;
            }
        }

        public override void ExitARRAY_2D_CONSTANT_CONSTANT([NotNull] valvarioCParser.ARRAY_2D_CONSTANT_CONSTANTContext context)
        {
            string constantName = context.children[1].GetText();
            Constant constant = GetConstantFromName(constantName);

            if (constant == null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_const_not_declared, constantName), context.Start.Line);
                return;
            }

            int min_size = 1;
            if (_compilingAlias)
                min_size = 0;
            try
            {
                _arrayRows = byte.Parse(constant.text);
                if (_arrayRows < min_size || _arrayRows > 10)  // 10x10 limit for 2D arrays
                {
                    AddErrorToGrid(Properties.Resources.Script_wrong_array_size, context.Start.Line);
                    return;
                }
            }
            catch
            {
                AddErrorToGrid(Properties.Resources.Script_wrong_array_size, context.Start.Line);
                return;
            }

            constantName = context.children[3].GetText();
            constant = GetConstantFromName(constantName);
            if (constant == null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_const_not_declared, constantName), context.Start.Line);
                return;
            }
            try
            {
                _arrayColumns = byte.Parse(constant.text);
                if (_arrayColumns < min_size || _arrayColumns > 10)
                {
                    AddErrorToGrid(Properties.Resources.Script_wrong_array_size, context.Start.Line);
                    return;
                }
            }
            catch
            {
                AddErrorToGrid(Properties.Resources.Script_wrong_array_size, context.Start.Line);
                return;
            }
        }

        public override void ExitARRAY_2D_LITERAL_CONSTANT([NotNull] valvarioCParser.ARRAY_2D_LITERAL_CONSTANTContext context)
        {
            int min_size = 1;
            if (_compilingAlias)
                min_size = 0;
            try
            {
                _arrayRows = byte.Parse(context.children[1].GetText());
                if (_arrayRows < min_size || _arrayRows > 10)  // 10x10 limit for 2D arrays
                {
                    AddErrorToGrid(Properties.Resources.Script_wrong_array_size, context.Start.Line);
                    return;
                }
            }
            catch
            {
                AddErrorToGrid(Properties.Resources.Script_wrong_array_size, context.Start.Line);
                return;
            }

            string constantName = context.children[3].GetText();
            Constant constant = GetConstantFromName(constantName);
            if (constant == null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_const_not_declared, constantName), context.Start.Line);
                return;
            }
            try
            {
                _arrayColumns = byte.Parse(constant.text);
                if (_arrayColumns < min_size || _arrayColumns > 10)
                {
                    AddErrorToGrid(Properties.Resources.Script_wrong_array_size, context.Start.Line);
                }
            }
            catch
            {
                AddErrorToGrid(Properties.Resources.Script_wrong_array_size, context.Start.Line);
            }
        }

        public override void ExitARRAY_2D_CONSTANT_LITERAL([NotNull] valvarioCParser.ARRAY_2D_CONSTANT_LITERALContext context)
        {
            string constantName = context.children[1].GetText();
            Constant constant = GetConstantFromName(constantName);

            if (constant == null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_const_not_declared, constantName), context.Start.Line);
                return;
            }

            int min_size = 1;
            if (_compilingAlias)
                min_size = 0;
            try
            {
                _arrayRows = byte.Parse(constant.text);
                if (_arrayRows < min_size || _arrayRows > 10)  // 10x10 limit for 2D arrays
                {
                    AddErrorToGrid(Properties.Resources.Script_wrong_array_size, context.Start.Line);
                    return;
                }
            }
            catch
            {
                AddErrorToGrid(Properties.Resources.Script_wrong_array_size, context.Start.Line);
                return;
            }
            try
            {
                _arrayColumns = byte.Parse(context.children[3].GetText());
                if (_arrayColumns < min_size || _arrayColumns > 10)
                {
                    AddErrorToGrid(Properties.Resources.Script_wrong_array_size, context.Start.Line);
                }
            }
            catch
            {
                AddErrorToGrid(Properties.Resources.Script_wrong_array_size, context.Start.Line);
            }
        }

        // O
        public override void ExitOR_EXPRESSION([NotNull] valvarioCParser.OR_EXPRESSIONContext context)
        {
            List<Instruction> qList = new List<Instruction>();

            qList.Add(new Instruction((byte)Instruction.Opcodes.LOGICAL_OR, "LOGICAL_OR"));

            AddInstructionExpression(qList);
        }

        // Y
        public override void ExitAND_EXPRESSION([NotNull] valvarioCParser.AND_EXPRESSIONContext context)
        {
            List<Instruction> qList = new List<Instruction>();

            qList.Add(new Instruction((byte)Instruction.Opcodes.LOGICAL_AND, "LOGICAL_AND"));

            AddInstructionExpression(qList);
        }

        // |
        public override void ExitBINOR_EXPRESSION([NotNull] valvarioCParser.BINOR_EXPRESSIONContext context)
        {
            List<Instruction> qList = new List<Instruction>();

            qList.Add(new Instruction((byte)Instruction.Opcodes.OR, "OR"));

            AddInstructionExpression(qList);
        }

        // ^ !
        public override void ExitBINEXOR_EXPRESSION([NotNull] valvarioCParser.BINEXOR_EXPRESSIONContext context)
        {
            List<Instruction> qList = new List<Instruction>();

            qList.Add(new Instruction((byte)Instruction.Opcodes.XOR, "XOR"));

            AddInstructionExpression(qList);
        }

        // & NOT ~
        public override void ExitBINAND_EXPRESSION([NotNull] valvarioCParser.BINAND_EXPRESSIONContext context)
        {
            List<Instruction> qList = new List<Instruction>();

            qList.Add(new Instruction((byte)Instruction.Opcodes.AND, "AND"));

            AddInstructionExpression(qList);
        }

        // =
        public override void ExitEQ_EXPRESSION([NotNull] valvarioCParser.EQ_EXPRESSIONContext context)
        {
            List<Instruction> qList = new List<Instruction>();

            qList.Add(new Instruction((byte)Instruction.Opcodes.EQ, "EQ"));

            AddInstructionExpression(qList);
        }

        // !=
        public override void ExitNEQ_EXPRESSION([NotNull] valvarioCParser.NEQ_EXPRESSIONContext context)
        {
            List<Instruction> qList = new List<Instruction>();

            qList.Add(new Instruction((byte)Instruction.Opcodes.NE, "NE"));

            AddInstructionExpression(qList);
        }

        // <
        public override void ExitCOMPARE_LT_EXPRESSION([NotNull] valvarioCParser.COMPARE_LT_EXPRESSIONContext context)
        {
            List<Instruction> qList = new List<Instruction>();

            qList.Add(new Instruction((byte)Instruction.Opcodes.LT, "LT"));

            AddInstructionExpression(qList);
        }

        // >
        public override void ExitCOMPARE_GT_EXPRESSION([NotNull] valvarioCParser.COMPARE_GT_EXPRESSIONContext context)
        {
            List<Instruction> qList = new List<Instruction>();

            qList.Add(new Instruction((byte)Instruction.Opcodes.GT, "GT"));

            AddInstructionExpression(qList);
        }

        // <=
        public override void ExitCOMPARE_LTE_EXPRESSION([NotNull] valvarioCParser.COMPARE_LTE_EXPRESSIONContext context)
        {
            List<Instruction> qList = new List<Instruction>();

            qList.Add(new Instruction((byte)Instruction.Opcodes.LE, "LE"));

            AddInstructionExpression(qList);
        }

        // >=
        public override void ExitCOMPARE_GTE_EXPRESSION([NotNull] valvarioCParser.COMPARE_GTE_EXPRESSIONContext context)
        {
            List<Instruction> qList = new List<Instruction>();

            qList.Add(new Instruction((byte)Instruction.Opcodes.GE, "GE"));

            AddInstructionExpression(qList);
        }

        // +
        public override void ExitADD_EXPRESSION([NotNull] valvarioCParser.ADD_EXPRESSIONContext context)
        {
            List<Instruction> qList = new List<Instruction>();

            qList.Add(new Instruction((byte)Instruction.Opcodes.ADD, "ADD"));

            AddInstructionExpression(qList);
        }

        // -
        public override void ExitSUB_EXPRESSION([NotNull] valvarioCParser.SUB_EXPRESSIONContext context)
        {
            List<Instruction> qList = new List<Instruction>();

            qList.Add(new Instruction((byte)Instruction.Opcodes.SUB, "SUB"));

            AddInstructionExpression(qList);
        }

        // *
        public override void ExitMULT_EXPRESSION([NotNull] valvarioCParser.MULT_EXPRESSIONContext context)
        {
            List<Instruction> qList = new List<Instruction>();

            qList.Add(new Instruction((byte)Instruction.Opcodes.MUL, "MUL"));

            AddInstructionExpression(qList);
        }

        // /
        public override void ExitDIV_EXPRESSION([NotNull] valvarioCParser.DIV_EXPRESSIONContext context)
        {
            List<Instruction> qList = new List<Instruction>();

            qList.Add(new Instruction((byte)Instruction.Opcodes.DIV, "DIV"));

            AddInstructionExpression(qList);
        }

        // %
        public override void ExitMOD_EXPRESSION([NotNull] valvarioCParser.MOD_EXPRESSIONContext context)
        {
            List<Instruction> qList = new List<Instruction>();

            qList.Add(new Instruction((byte)Instruction.Opcodes.MOD, "MOD"));

            AddInstructionExpression(qList);
        }

        // !
        public override void ExitUNARY_NOT_EXPRESSION([NotNull] valvarioCParser.UNARY_NOT_EXPRESSIONContext context)
        {
            List<Instruction> qList = new List<Instruction>();

            qList.Add(new Instruction((byte)Instruction.Opcodes.NOT, "NOT"));

            AddInstructionExpression(qList);
        }

        // ~
        public override void ExitUNARY_NEG_EXPRESSION([NotNull] valvarioCParser.UNARY_NEG_EXPRESSIONContext context)
        {
            List<Instruction> qList = new List<Instruction>();

            qList.Add(new Instruction((byte)Instruction.Opcodes.COM, "COM"));

            AddInstructionExpression(qList);
        }

        /// <summary>
        /// Unary minus is compiled as 0 - x: LDL 0 is pushed on entry, before the operand, and SUB
        /// is applied on exit.
        /// </summary>
        public override void EnterUNARY_MINUS_EXPRESSION([NotNull] valvarioCParser.UNARY_MINUS_EXPRESSIONContext context)
        {
            List<Instruction> qList = new List<Instruction>();

            qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
            qList[qList.Count - 1].InstructionConstant((uint)0, "LDL 0");

            AddInstructionExpression(qList);
        }

        public override void ExitUNARY_MINUS_EXPRESSION([NotNull] valvarioCParser.UNARY_MINUS_EXPRESSIONContext context)
        {
            List<Instruction> qList = new List<Instruction>();

            qList.Add(new Instruction((byte)Instruction.Opcodes.SUB, "SUB"));

            AddInstructionExpression(qList);
        }

        public override void ExitVALUE_EXPRESSION_VAR([NotNull] valvarioCParser.VALUE_EXPRESSION_VARContext context)  // Cuando se llega a un valor variable que puede ser constante o variable
        {
            List<Instruction> qList = new List<Instruction>();

            string name = context.children[0].GetText();

            Constant constant = GetConstantFromName(name);
            Variable var = GetVariableFromName(name);

            if (constant != null)
            {
                qList.AddRange(CompileLiteral(constant.text, context.Start.Line));
            }
            else if (var != null)
            {
                // La variable es un array: se deben usar indices
                if ((var.length > 1) && (var.rows == 1))
                {
                    AddErrorToGrid(string.Format(Properties.Resources.Script_variable_is_array, name), context.Start.Line);
                    return;
                }
                // La variable es un array 2D: se deben usar indices
                if (var.rows > 1)
                {
                    AddErrorToGrid(string.Format(Properties.Resources.Script_variable_is_2Darray, name), context.Start.Line);
                    return;
                }
                // Inside log/report, a bare variable pushes its address instead of its value. Only
                // telemetry and attribute variables are accepted there.
                if ((_compilingLogReport) && (!_compilingValueExpressionArray) && (!_compilingValueExpressionArray2D))  // If variable is alone add pushing direction
                {
                    if (var.Is_telemetry || var.Is_attribute)
                    {
                        qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                        qList[qList.Count - 1].InstructionConstant((uint)var.address, "LDL &" + var.name);
                    }
                    else
                    {
                        AddErrorToGrid(string.Format(Properties.Resources.Script_wrong_log_parameter, name), context.Start.Line);
                        return;
                    }
                }
                else if (var.bit != -1)
                {
                    EmitLDBIT(qList, var, var.address, var.bit, name);
                }
                else
                {
                    EmitLD(qList, var, name);
                }
            }
            else
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_exist, name), context.Start.Line);
                return;
            }

            AddInstructionExpression(qList);
        }



        public override void EnterVALUE_EXPRESSION_ARRAY([NotNull] valvarioCParser.VALUE_EXPRESSION_ARRAYContext context)
        {
            _compilingValueExpressionArray = true;
        }

        public override void ExitVALUE_EXPRESSION_ARRAY([NotNull] valvarioCParser.VALUE_EXPRESSION_ARRAYContext context)  // Cuando se llega a un valor variable de array que puede ser constante o variable
        {
            List<Instruction> qList = new List<Instruction>();

            string name = context.children[0].GetText();
            _compilingValueExpressionArray = false;

            if (GetConstantFromName(name) != null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_constant_not_array, name), context.Start.Line);
                return;
            }

            Variable var = GetVariableFromName(name);
            if (var == null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_exist, name), context.Start.Line);
                return;
            }
            if (var.rows > 1)  // Error
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_is_2Darray, name), context.Start.Line);
                return;
            }

            qList.AddRange(_instructionsExp1[_expression1NestingLevel]);
            RemoveLastExpression1();

            // Error check
            try
            {
                if (int.Parse(context.children[2].GetText()) >= var.length)
                {
                    AddErrorToGrid(string.Format(Properties.Resources.Script_array_index_bigger_than_length, var.length - 1), context.Start.Line);
                    return;
                }
            }
            catch
            {
                qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                qList[qList.Count - 1].InstructionConstant((uint)var.length, "LDL " + var.length.ToString());
                qList.Add(new Instruction((byte)Instruction.Opcodes.MOD, "MOD"));
            }

            if (var != null)
            {
                if (_compilingLogReport == true)  // If variable is alone add pushing direction
                {
                    if (var.Is_telemetry || var.Is_attribute)
                    {
                        // For log/report, the element address is index times register size plus
                        // the base. For example, for a 32-bit array at address 100, element 3 is
                        // 3*2 + 100 = 106.
                        if (var.Is_32_bits)
                        {
                            qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                            qList[qList.Count - 1].InstructionConstant((uint)2, "LDL 2");
                            qList.Add(new Instruction((byte)Instruction.Opcodes.MUL, "MUL"));
                        }
                        qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                        qList[qList.Count - 1].InstructionConstant((uint)var.address, "LDL &" + var.name);
                        qList.Add(new Instruction((byte)Instruction.Opcodes.ADD, "ADD"));
                    }
                    else
                    {
                        AddErrorToGrid(string.Format(Properties.Resources.Script_wrong_log_parameter, name), context.Start.Line);
                        return;
                    }
                }
                else
                {
                    EmitLDI(qList, var, name);
                }
            }
            else
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_exist, name), context.Start.Line);
                return;
            }

            AddInstructionExpression(qList);
        }

        public override void EnterVALUE_EXPRESSION_ARRAY2D([NotNull] valvarioCParser.VALUE_EXPRESSION_ARRAY2DContext context)
        {
            _compilingValueExpressionArray2D = true;
        }

        public override void ExitVALUE_EXPRESSION_ARRAY2D([NotNull] valvarioCParser.VALUE_EXPRESSION_ARRAY2DContext context)  // Cuando se llega a un valor variable de array que puede ser constante o variable
        {
            List<Instruction> qList = new List<Instruction>();

            string name = context.children[0].GetText();
            _compilingValueExpressionArray2D = false;

            if (GetConstantFromName(name) != null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_constant_not_array, name), context.Start.Line);
                return;
            }

            Variable var = GetVariableFromName(name);
            if (var == null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_exist, name), context.Start.Line);
                return;
            }
            if (var.rows == 1 || var.length == 1)  // Error
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_2Darray, name), context.Start.Line);
                return;
            }

            // Error check
            bool exp1NotInRange;
            try
            {
                if (int.Parse(context.children[2].GetText()) >= var.rows)
                {
                    AddErrorToGrid(Properties.Resources.Script_array_index_bigger_than_rows, context.Start.Line);
                    return;
                }
                else
                {
                    exp1NotInRange = false;
                }
            }
            catch
            {
                exp1NotInRange = true;
            }
            bool exp2NotInRange;
            try
            {
                if (int.Parse(context.children[4].GetText()) >= var.columns)
                {
                    AddErrorToGrid(Properties.Resources.Script_array_index_bigger_than_columns, context.Start.Line);
                    return;
                }
                else
                {
                    exp2NotInRange = false;
                }
            }
            catch
            {
                exp2NotInRange = true;
            }

            if ((_compilingLogReport == true) && (var.Is_telemetry == false && var.Is_attribute == false))
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_wrong_log_parameter, name), context.Start.Line);
                return;
            }

            if (var != null)
            {
                qList.AddRange(_instructionsExp2[_expression2NestingLevel]);
                RemoveLastExpression2();

                if (exp2NotInRange)
                {
                    qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                    qList[qList.Count - 1].InstructionConstant((uint)var.columns, "LDL " + var.columns.ToString());
                    qList.Add(new Instruction((byte)Instruction.Opcodes.MOD, "MOD"));
                }

                qList.AddRange(_instructionsExp1[_expression1NestingLevel]);
                RemoveLastExpression1();

                if (exp1NotInRange)
                {
                    qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                    qList[qList.Count - 1].InstructionConstant((uint)var.rows, "LDL " + var.rows.ToString());
                    qList.Add(new Instruction((byte)Instruction.Opcodes.MOD, "MOD"));
                }

                qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                qList[qList.Count - 1].InstructionConstant((uint)var.columns, "LDL " + var.columns.ToString());

                qList.Add(new Instruction((byte)Instruction.Opcodes.MUL, "MUL"));
                qList.Add(new Instruction((byte)Instruction.Opcodes.ADD, "ADD"));

                // As in the 1D case, the flat index is scaled by 2 for 32-bit elements and added
                // to the base address, so log/report receive an address rather than a value.
                if (_compilingLogReport == true)  // If variable is alone add pushing direction
                {
                    if (var.Is_32_bits)
                    {
                        qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                        qList[qList.Count - 1].InstructionConstant((uint)2, "LDL 2");
                        qList.Add(new Instruction((byte)Instruction.Opcodes.MUL, "MUL"));
                    }
                    qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                    qList[qList.Count - 1].InstructionConstant((uint)var.address, "LDL &" + var.name + "[expr1,expr2]");
                    qList.Add(new Instruction((byte)Instruction.Opcodes.ADD, "ADD"));
                }
                else
                {
                    EmitLDI(qList, var, name);
                }
            }
            else
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_exist, name), context.Start.Line);
                return;
            }

            AddInstructionExpression(qList);
        }

        public override void ExitVALUE_EXPRESSION_VARBIT([NotNull] valvarioCParser.VALUE_EXPRESSION_VARBITContext context)   // Cuando se llega a un valor bit que puede ser constante o variable
        {
            List<Instruction> qList = new List<Instruction>();

            string name = context.children[0].GetText();
            string tempBit = context.children[2].GetText();

            Constant constant = GetConstantFromName(name);
            Variable var = GetVariableFromName(name);

            if (constant != null)  // Constant don't have bits
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_cant_access_constant_bit, name), context.Start.Line);
                return;
            }
            else if (var != null)
            {
                int addr = var.address;

                if (!TryParseBit(tempBit, out int varBit))
                {
                    AddErrorToGrid(string.Format(Properties.Resources.Script_wrong_bit, tempBit), context.Start.Line);
                    return;
                }

                if (varBit >= var.Size_in_bits)  // Error
                {
                    AddErrorToGrid(string.Format(Properties.Resources.Script_wrong_bit, tempBit), context.Start.Line);
                    return;
                }
                while (varBit >= 16)
                {
                    addr++;
                    varBit -= 16;
                }

                EmitLDBIT(qList, var, addr, varBit, name);
            }
            else
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_exist, name), context.Start.Line);
                return;
            }

            AddInstructionExpression(qList);
        }

        public override void ExitVALUE_EXPRESSION_ARRAYBIT([NotNull] valvarioCParser.VALUE_EXPRESSION_ARRAYBITContext context)
        {
            List<Instruction> qList = new List<Instruction>();

            string name = context.children[0].GetText();
            string tempBit = context.children[5].GetText();

            Constant constant = GetConstantFromName(name);
            Variable var = GetVariableFromName(name);

            if (constant != null)  // Constant don't have bits
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_constant_not_array, name), context.Start.Line);
                return;
            }
            else if (var != null)
            {
                int addr = var.address;

                // Error check
                bool exp0NotInRange;
                try
                {
                    if (int.Parse(context.children[2].GetText()) >= var.length)
                    {
                        AddErrorToGrid(string.Format(Properties.Resources.Script_array_index_bigger_than_length, var.length - 1), context.Start.Line);
                        return;
                    }
                    else
                    {
                        exp0NotInRange = false;
                    }
                }
                catch
                {
                    exp0NotInRange = true;
                }

                qList.AddRange(_instructionsExp1[_expression1NestingLevel]);
                RemoveLastExpression1();

                if (exp0NotInRange) // exp1 wasn't a number, so we don't have validated it
                {
                    qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                    qList[qList.Count - 1].InstructionConstant((uint)var.length, "LDL " + var.length.ToString());
                    qList.Add(new Instruction((byte)Instruction.Opcodes.MOD, "MOD"));
                }

                if (!TryParseBit(tempBit, out int varBit))
                {
                    AddErrorToGrid(string.Format(Properties.Resources.Script_wrong_bit, tempBit), context.Start.Line);
                    return;
                }

                if (varBit >= var.Size_in_bits)  // Error
                {
                    AddErrorToGrid(string.Format(Properties.Resources.Script_wrong_bit, tempBit), context.Start.Line);
                    return;
                }
                while (varBit >= 16)
                {
                    addr++;
                    varBit -= 16;
                }

                EmitLDBITI(qList, var, addr, varBit, name);
            }
            else
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_exist, name), context.Start.Line);
                return;
            }

            AddInstructionExpression(qList);
        }

        public override void ExitVALUE_EXPRESSION_ARRAYBIT2D([NotNull] valvarioCParser.VALUE_EXPRESSION_ARRAYBIT2DContext context)   // Cuando se llega a un valor bit que puede ser constante o variable
        {
            List<Instruction> qList = new List<Instruction>();

            string name = context.children[0].GetText();
            string tempBit = context.children[7].GetText();

            Constant constant = GetConstantFromName(name);
            Variable var = GetVariableFromName(name);

            if (constant != null)  // Constant don't have bits
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_constant_not_array, name), context.Start.Line);
                return;
            }
            else if (var != null)
            {
                // Error check
                if (var.rows == 1 || var.length == 1)
                {
                    AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_2Darray, name), context.Start.Line);
                    return;
                }

                int addr = var.address;

                if (!TryParseBit(tempBit, out int varBit))
                {
                    AddErrorToGrid(string.Format(Properties.Resources.Script_wrong_bit, tempBit), context.Start.Line);
                    return;
                }

                if (varBit >= var.Size_in_bits)  // Error
                {
                    AddErrorToGrid(string.Format(Properties.Resources.Script_wrong_bit, tempBit), context.Start.Line);
                    return;
                }
                while (varBit >= 16)
                {
                    addr++;
                    varBit -= 16;
                }

                bool exp1NotInRange;
                try
                {
                    if (int.Parse(context.children[2].GetText()) >= var.rows)
                    {
                        AddErrorToGrid(Properties.Resources.Script_array_index_bigger_than_rows, context.Start.Line);
                        return;
                    }
                    else
                    {
                        exp1NotInRange = false;
                    }
                }
                catch
                {
                    exp1NotInRange = true;
                }
                bool exp2NotInRange;
                try
                {
                    if (int.Parse(context.children[4].GetText()) >= var.columns)
                    {
                        AddErrorToGrid(Properties.Resources.Script_array_index_bigger_than_columns, context.Start.Line);
                        return;
                    }
                    else
                    {
                        exp2NotInRange = false;
                    }
                }
                catch
                {
                    exp2NotInRange = true;
                }

                qList.AddRange(_instructionsExp2[_expression2NestingLevel]);
                RemoveLastExpression2();

                if (exp2NotInRange) // exp2 wasn't a number, so we don't have validated it
                {
                    qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                    qList[qList.Count - 1].InstructionConstant((uint)var.columns, "LDL " + var.columns.ToString());
                    qList.Add(new Instruction((byte)Instruction.Opcodes.MOD, "MOD"));
                }

                qList.AddRange(_instructionsExp1[_expression1NestingLevel]);
                RemoveLastExpression1();

                if (exp1NotInRange) // exp1 wasn't a number, so we don't have validated it
                {
                    qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                    qList[qList.Count - 1].InstructionConstant((uint)var.rows, "LDL " + var.rows.ToString());
                    qList.Add(new Instruction((byte)Instruction.Opcodes.MOD, "MOD"));
                }

                qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                qList[qList.Count - 1].InstructionConstant((uint)var.columns, "LDL " + var.columns.ToString());

                qList.Add(new Instruction((byte)Instruction.Opcodes.MUL, "MUL"));
                qList.Add(new Instruction((byte)Instruction.Opcodes.ADD, "ADD"));

                EmitLDBITI(qList, var, addr, varBit, name);
            }
            else
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_variable_not_exist, name), context.Start.Line);
                return;
            }

            AddInstructionExpression(qList);
        }

        public override void ExitNUMBER_EXPRESSION([NotNull] valvarioCParser.NUMBER_EXPRESSIONContext context)  // Cuando se llega a un valor numerico
        {
            string name = context.children[0].GetText();

            if (_constantDeclaration)  // Solo en declaracion de constantes
            {
                string errorCheck = AddConstant(_constantName, name);
                if (errorCheck != null)
                    AddErrorToGrid(errorCheck, context.Start.Line);
                _constantDeclaration = false;
            }
            else
            {
                List<Instruction> qList = new List<Instruction>();

                qList.AddRange(CompileLiteral(name, context.Start.Line));
                AddInstructionExpression(qList);
            }
        }

        public override void ExitNEGATIVE_NUMBER_EXPRESSION([NotNull] valvarioCParser.NEGATIVE_NUMBER_EXPRESSIONContext context)   // Cuando se llega a un valor numerico
        {
            string name = context.children[0].GetText() + context.children[1].GetText();

            if (_constantDeclaration)  // Solo en declaracion de constantes
            {
                string errorCheck = AddConstant(_constantName, name);
                if (errorCheck != null)
                    AddErrorToGrid(errorCheck, context.Start.Line);
                _constantDeclaration = false;
            }
            else
            {
                List<Instruction> qList = new List<Instruction>();

                qList.AddRange(CompileLiteral(name, context.Start.Line));
                AddInstructionExpression(qList);
            }
        }

        // Metodo recursivo para verificar que los llamadas a funciones y parametros sean validos, compila los parametros con
        // expresiones totalmente compiladas, luego me llegan aqui los parametros y realizo mi accion. Parece complicado pero
        // funciona bien
        public override void EnterFUNCTION([NotNull] valvarioCParser.FUNCTIONContext context)
        {
            List<Instruction> qList = new List<Instruction>();

            string functionName = context.children[0].GetText();

            // Verify function existence
            Function function = GetFunctionFromName(functionName);
            if (function == null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_wrong_function, functionName), context.Start.Line);
                return;
            }

            // This is the byte offset where the call's code starts. WAIT outside a task jumps back
            // here, so the whole call, including its parameters, is re-evaluated until the
            // condition holds.
            _function_start = _assembly_length;

            // Initizialize
            _functionNestingLevel++;
            List<List<Instruction>> tempList = new List<List<Instruction>>();
            if (_compiledFunctionParameters.Count < _functionNestingLevel + 1)
            {
                _compiledFunctionParameters.Add(tempList);
                _numberCompiledParameters.Add(0);
            }
            else
            {
                _compiledFunctionParameters[_functionNestingLevel] = tempList;
                _numberCompiledParameters[_functionNestingLevel] = 0;
            }

            // Verify no use in two functions
            if (_compilingLogReport)
            {
                AddErrorToGrid(Properties.Resources.Script_wrong_log_parameter, context.Start.Line);
                return;
            }

            // This flag switches variable references to pushing addresses until the matching
            // ExitFUNCTION clears it. Because of the check above, one log/report call cannot
            // appear inside another.
            if (functionName == "log" || functionName == "report" || functionName == "log_on_change" || functionName == "report_on_change")
                _compilingLogReport = true;

            // Add special task marker for builtins that are tasks (indices 17, 0, 1)
            if (!function.is_user_defined)
            {
                if (_current_task != -1 || _in_func_dec)
                {
                    if (function.function_index == 17 || function.function_index == 0 || function.function_index == 1)
                    {
                        qList.Add(new Instruction((byte)Instruction.Opcodes.TASK_MARK, "TASK_MARK"));
                    }
                }
            }

            AddInstructionsRange(qList);
        }

        public override void ExitFUNCTION([NotNull] valvarioCParser.FUNCTIONContext context)
        {
            List<Instruction> qList = new List<Instruction>();

            string functionName = context.children[0].GetText();

            // Verify function existence
            Function function = GetFunctionFromName(functionName);
            _lastFunction = function;
            if (function == null)
                return;

            int paramCount = _numberCompiledParameters[_functionNestingLevel];

            // ---- USER-DEFINED function call: CALL_USER ----
            if (function.is_user_defined)
            {
                if (paramCount != function.user_func_param_count)
                {
                    _functionNestingLevel--;
                    AddErrorToGrid(string.Format(Properties.Resources.Script_invalid_function, functionName), context.Start.Line);
                    return;
                }

                // Push params left-to-right: param[0] first, param[N-1] last.
                // Iterate from N-1 down to 0 and emit each param block.
                for (int i = paramCount - 1; i >= 0; i--)
                {
                    qList.AddRange(_compiledFunctionParameters[_functionNestingLevel][i]);
                }
                _functionNestingLevel--;

                Instruction callInstr = new Instruction((byte)Instruction.Opcodes.CALL_USER, "");
                // The call target is the byte offset where the function body starts, which is the
                // offset just after its skip-over JMP. It is fixed in EnterFUNCDEC, so calls
                // emitted earlier in the same body, including recursive ones, already point at the
                // right place.
                callInstr.InstructionJump(function.user_func_address, "CALL " + functionName + "(" + function.user_func_address + ")");
                qList.Add(callInstr);

                // Build callgraph: record edge
                if (_in_func_dec)
                {
                    // Call-graph edges are recorded for the enclosing function, the current task,
                    // or the main code, and ExitProgram uses them to size the local pool.
                    _funcDec_userFunc.callees.Add(functionName);
                }
                else if (_current_task != -1)
                {
                    _task_callees[_current_task].Add(functionName);
                }
                else
                {
                    _main_callees.Add(functionName);
                }

                AddInstructionExpression(qList);
                return;
            }
            // ---- end user-defined call ----

            if (!ValidateFunctionParameterCount(functionName, paramCount))
            {
                _functionNestingLevel--;
                _compilingLogReport = false;
                AddErrorToGrid(string.Format(Properties.Resources.Script_invalid_function, functionName), context.Start.Line);
                return;
            }

            // A parameter count that differs from the number of compiled parameter blocks is
            // reported as an invalid call.
            if (_compiledFunctionParameters[_functionNestingLevel].Count == paramCount)
            {
                for (int i = paramCount - 1; i > -1; i--)
                {
                    qList.AddRange(_compiledFunctionParameters[_functionNestingLevel][i]);
                }
            }
            else
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_invalid_function, functionName), context.Start.Line);
                return;
            }

            _functionNestingLevel--;

            // For log and report, the number of pushed addresses is pushed last, so the device
            // knows how many items to read.
            if (function.function_index == (ushort)Instruction.FUNCIONES.REPORT || function.function_index == (ushort)Instruction.FUNCIONES.LOG)  // I have in my stack pushed the user numbers that has to be logged
            {
                _compilingLogReport = false;
                qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                qList[qList.Count - 1].InstructionConstant((uint)paramCount, "LDL " + paramCount.ToString());
            }
            else if (function.function_index == (ushort)Instruction.FUNCIONES.LOG_ON_CHANGE || function.function_index == (ushort)Instruction.FUNCIONES.REPORT_ON_CHANGE)  // I have in my stack pushed the user numbers that has to be logged
            {
                _compilingLogReport = false;
            }

            // Functions with a call limit receive a per-call-site instance number as an extra
            // argument. For example, flow allows 8 uses, numbered 0 to 7; a ninth use is reported.
            if (function.max_index_count != -1)
            {
                if (function.call_index_count == function.max_index_count)
                {
                    AddErrorToGrid(string.Format(Properties.Resources.Script_function_too_many_calls, functionName, function.max_index_count), context.Start.Line);
                    return;
                }

                qList.Add(new Instruction((byte)Instruction.Opcodes.LDL, ""));
                qList[qList.Count - 1].InstructionConstant((uint)function.call_index_count, "LDL " + function.call_index_count.ToString());
                function.call_index_count++;
            }

            qList.Add(new Instruction((byte)Instruction.Opcodes.CALLS, ""));
            qList[qList.Count - 1].InstructionByteParameter((int)function.function_index, "CALLS " + functionName);

            if (function.function_index == (ushort)Instruction.FUNCIONES.DELAY || function.function_index == (ushort)Instruction.FUNCIONES.DELAY_LOOP)
            {
                // Inside tasks and user functions, DELAY is followed by TASK_YIELD so that other
                // tasks can run. The POP discards DELAY's result in both cases.
                if (_current_task != -1 || _in_func_dec)
                {
                    qList.Add(new Instruction((byte)Instruction.Opcodes.TASK_YIELD, "TASK_YIELD"));
                    qList.Add(new Instruction((byte)Instruction.Opcodes.POP, "POP"));
                }
                else
                {
                    qList.Add(new Instruction((byte)Instruction.Opcodes.POP, "POP"));
                }
            }

            if (function.function_index == (ushort)Instruction.FUNCIONES.WAIT)
            {
                if (_current_task != -1 || _in_func_dec)
                {
                    qList.Add(new Instruction((byte)Instruction.Opcodes.TASK_YIELD, "TASK_YIELD"));
                }
                else
                {
                    // Outside tasks, WAIT is a busy loop. JMPCN returns to the start of the call
                    // while the result is false.
                    qList.Add(new Instruction((byte)Instruction.Opcodes.JMPCN, ""));
                    qList[qList.Count - 1].InstructionJump(_function_start, "JMPCN " + _function_start.ToString());
                }
            }

            AddInstructionExpression(qList);
        }

        public override void ExitFUNCTION_PARAMETER([NotNull] valvarioCParser.FUNCTION_PARAMETERContext context) // Almacena los parametros pasados a las funciones
        {
            if (_functionNestingLevel >= 0)
            {
                try
                {
                    // Each parameter takes the finished expression-1 buffer and stores it at the
                    // next position for the current call depth. Lists left from an earlier call at
                    // the same depth are replaced in EnterFUNCTION.
                    int param_number = _numberCompiledParameters[_functionNestingLevel];
                    List<List<Instruction>> param_list = _compiledFunctionParameters[_functionNestingLevel];

                    if (param_list.Count <= param_number)
                    {
                        param_list.Add(new List<Instruction>()); // New position of parameter index
                        param_list[param_number].AddRange(_instructionsExp1[_expression1NestingLevel]);
                        RemoveLastExpression1();
                    }
                    else
                    {
                        param_list[param_number].AddRange(_instructionsExp1[_expression1NestingLevel]);
                        RemoveLastExpression1();
                    }

                    _numberCompiledParameters[_functionNestingLevel]++;
                }
                catch
                {
                    AddErrorToGrid(Properties.Resources.Script_internal_error, 0);
                }
            }
        }

        // IF
        public override void ExitIF_EXPRESSION_WITHOUT_ELSE([NotNull] valvarioCParser.IF_EXPRESSION_WITHOUT_ELSEContext context)
        {
            List<Instruction> qList = new List<Instruction>();

            qList.AddRange(_instructionsExp1[_expression1NestingLevel]);
            RemoveLastExpression1();
            qList.Add(new Instruction((byte)Instruction.Opcodes.JMPCN, ""));

            AddInstructionsRange(qList);

            // This stack holds instruction indices, not byte offsets. The JMPCN is patched at the
            // end of the then-part with the current byte length.
            _jumpsIf.Push(GetLastInstructionNumber());
        }

        public override void ExitTHEN_STATEMENT_WITHOUT_ELSE([NotNull] valvarioCParser.THEN_STATEMENT_WITHOUT_ELSEContext context)
        {
            _instructionsGlobal[_jumpsIf.Pop()].InstructionJump(_assembly_length, "JMPCN " + _assembly_length.ToString());
        }

        public override void ExitIF_EXPRESSION_WITH_ELSE([NotNull] valvarioCParser.IF_EXPRESSION_WITH_ELSEContext context)
        {
            List<Instruction> qList = new List<Instruction>();

            qList.AddRange(_instructionsExp1[_expression1NestingLevel]);
            RemoveLastExpression1();
            qList.Add(new Instruction((byte)Instruction.Opcodes.JMPCN, ""));

            AddInstructionsRange(qList);

            _jumpsIf.Push(GetLastInstructionNumber());
        }

        public override void ExitTHEN_STATEMENT_WITH_ELSE([NotNull] valvarioCParser.THEN_STATEMENT_WITH_ELSEContext context)
        {
            // This JMP is added at the end of the then-part to skip the else-part. Only after it
            // is added does the JMPCN get patched, so a false condition lands after the JMP, at
            // the first else instruction.
            AddInstruction(new Instruction((byte)Instruction.Opcodes.JMP, ""));

            _jumpsElse.Push(GetLastInstructionNumber());

            _instructionsGlobal[_jumpsIf.Pop()].InstructionJump(_assembly_length, "JMPCN " + _assembly_length.ToString());
        }

        public override void ExitELSE_STATEMENT([NotNull] valvarioCParser.ELSE_STATEMENTContext context)
        {
            _instructionsGlobal[_jumpsElse.Pop()].InstructionJump(_assembly_length, "JMP " + _assembly_length.ToString());
        }

        // WHILE
        public override void EnterWHILE_EXPRESSION([NotNull] valvarioCParser.WHILE_EXPRESSIONContext context)
        {
            // The loop start is a byte offset, recorded before the condition code is emitted, so
            // each iteration re-evaluates the condition.
            _jumpsWhileStart.Push(_assembly_length);
        }

        public override void ExitWHILE_EXPRESSION([NotNull] valvarioCParser.WHILE_EXPRESSIONContext context)
        {
            List<Instruction> list = new List<Instruction>();

            list.AddRange(_instructionsExp1[_expression1NestingLevel]);
            RemoveLastExpression1();
            list.Add(new Instruction((byte)Instruction.Opcodes.JMPCN, ""));

            AddInstructionsRange(list);

            _jumpsWhileToEnd.Push(GetLastInstructionNumber());
        }

        public override void ExitWHILE_THEN_STATEMENT([NotNull] valvarioCParser.WHILE_THEN_STATEMENTContext context)
        {
            AddInstruction(new Instruction((byte)Instruction.Opcodes.JMP, ""));

            int whileStart = _jumpsWhileStart.Pop();
            _instructionsGlobal[_instructionsGlobal.Count - 1].InstructionJump(whileStart, "JMP " + whileStart.ToString());

            int whileEndJump = _jumpsWhileToEnd.Pop();
            _instructionsGlobal[whileEndJump].InstructionJump(_assembly_length, "JMPCN " + _assembly_length.ToString());
        }

        public override void ExitFOR_ASSIGNMENT([NotNull] valvarioCParser.FOR_ASSIGNMENTContext context)
        {
            // The for loop restarts at the condition, which is just after the initial assignment.
            _jumpsForStart.Push(_assembly_length);
        }

        public override void ExitFOR_EXPRESSION([NotNull] valvarioCParser.FOR_EXPRESSIONContext context)
        {
            List<Instruction> qList = new List<Instruction>();

            qList.AddRange(_instructionsExp1[_expression1NestingLevel]);
            RemoveLastExpression1();
            qList.Add(new Instruction((byte)Instruction.Opcodes.JMPCN, ""));

            AddInstructionsRange(qList);

            _jumpsForConditionIndex.Push(GetLastInstructionNumber());

            // Assignments in the for-update are diverted into a separate list. They are emitted
            // after the body, just before the backward jump.
            _compilingForUpdate = true;
            _instructionsForUpdate = new List<Instruction>();
        }

        public override void ExitFOR_UPDATE([NotNull] valvarioCParser.FOR_UPDATEContext context)
        {
            _forUpdateInstructions.Push(_instructionsForUpdate);
            _compilingForUpdate = false;
        }

        public override void ExitFOR_THEN_STATEMENT([NotNull] valvarioCParser.FOR_THEN_STATEMENTContext context)
        {
            AddInstructionsRange(_forUpdateInstructions.Pop());  // Add the update of the variable after key instructions to maintain time secuence

            AddInstruction(new Instruction((byte)Instruction.Opcodes.JMP, ""));

            int forStart = _jumpsForStart.Pop();
            _instructionsGlobal[_instructionsGlobal.Count - 1].InstructionJump(forStart, "JMP " + forStart.ToString());

            int forEndJump = _jumpsForConditionIndex.Pop();
            _instructionsGlobal[forEndJump].InstructionJump(_assembly_length, "JMPCN " + _assembly_length.ToString());
        }

        // You don't have to use the return value of a function to call it, so if you do have a return value must end the execution of the function
        public override void ExitFUNCTION_STATEMENT([NotNull] valvarioCParser.FUNCTION_STATEMENTContext context)
        {
            List<Instruction> qList = new List<Instruction>();

            // A user function leaves a value only if its body contains a return with a value. Only
            // then is a POP needed here.
            if (_lastFunction != null && _lastFunction.is_user_defined)
            {
                if (_lastFunction.user_func_has_return)
                    qList.Add(new Instruction((byte)Instruction.Opcodes.POP, "POP"));

                AddInstructionsRange(qList);
                return;
            }

            // Every built-in call leaves a result, which is discarded when the call stands alone
            // as a statement. DELAY and DELAY_LOOP already popped theirs in ExitFUNCTION, and WAIT
            // is consumed by its jump or its yield.
            if (_lastFunction != null &&
                _lastFunction.function_index != (ushort)Instruction.FUNCIONES.DELAY &&
                _lastFunction.function_index != (ushort)Instruction.FUNCIONES.DELAY_LOOP &&
                _lastFunction.function_index != (ushort)Instruction.FUNCIONES.WAIT)
            {
                qList.Add(new Instruction((byte)Instruction.Opcodes.POP, "POP"));
            }

            AddInstructionsRange(qList);
        }

        public override void EnterTASK_STATEMENT([NotNull] valvarioCParser.TASK_STATEMENTContext context)
        {
            List<Instruction> qList = new List<Instruction>();

            // Tasks cannot be nested. A nested task is reported, and its body is compiled as part
            // of the current task.
            if (_current_task != -1)
            {
                AddErrorToGrid(Properties.Resources.Script_wrong_task_in_task, context.Start.Line);
                return;
            }

            // Task numbers start at 0 and follow source order. _task_callees gets one entry per
            // task so that it stays indexed by _current_task.
            _task_count++;
            _current_task = _task_count - 1;

            _task_callees.Add(new HashSet<string>());

            qList.Add(new Instruction((byte)Instruction.Opcodes.TASK, ""));
            qList[qList.Count - 1].InstructionByteParameter(_current_task, "TASK " + _current_task.ToString());

            AddInstructionsRange(qList);

            // This is the index into the instruction list, not a byte offset. It is used to patch
            // the header on exit and to assign the pool offset in ExitProgram.
            _task_start = GetLastInstructionNumber();

            _task_instruction_indices.Add(_task_start);
        }

        public override void ExitTASK_STATEMENT([NotNull] valvarioCParser.TASK_STATEMENTContext context)
        {
            AddInstruction(new Instruction((byte)Instruction.Opcodes.TASK_END, "TASK " + _current_task + " END"));

            // The TASK header gets the byte offset of the end of the task, just past TASK_END, in
            // big-endian order. For example, an offset of 300 gives byte2 = 1 and byte3 = 44.
            _instructionsGlobal[_task_start].byte2 = (byte)(_assembly_length >> 8);
            _instructionsGlobal[_task_start].byte3 = (byte)(_assembly_length & 0xFF);
            // Update instruction text to include computed end
            _instructionsGlobal[_task_start].text = "TASK " + _instructionsGlobal[_task_start].byte1 + " [end=" + _assembly_length + "]";

            _current_task = -1;
        }

        // ---- Function declaration (parse time) ----
        public override void EnterFUNCDEC([NotNull] valvarioCParser.FUNCDECContext context)
        {
            string funcName = context.children[1].GetText();

            // Mirror tasks: no functions inside tasks, no nested declarations
            if (_current_task != -1)
            {
                AddErrorToGrid(Properties.Resources.Script_wrong_task_in_task, context.Start.Line);
                return;
            }
            if (_in_func_dec)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_wrong_function, funcName), context.Start.Line);
                return;
            }
            // Function name must not already exist (the built-in functions
            // are already in the symbol table at program start)
            if (GetFunctionFromName(funcName) != null)
            {
                AddErrorToGrid(string.Format(Properties.Resources.Script_wrong_function, funcName), context.Start.Line);
                return;
            }

            _in_func_dec = true;
            _funcDec_name = funcName;
            _funcDec_has_return = false;

            _localVariables.Clear();
            // Slot numbering starts at 1, so slot 0 is never given to a local. The value saved
            // later as local_slot_count includes this starting offset.
            _localSlotCounter = 1;

            // Skip-over JMP. Assembly size at this point is the current end of
            // the main body, so this JMP gets appended at assembly_length.
            Instruction jmp = new Instruction((byte)Instruction.Opcodes.JMP, "JMP [func_end " + funcName + "]");
            AddInstruction(jmp);
            _funcDec_jmp_index = _instructionsGlobal.Count - 1;

            // Register the function in the shared symbol table BEFORE parsing
            // the body, so a recursive call inside the body resolves during this
            // same compilation pass (no function prototypes).
            Function userFunc = new Function(funcName, funcName + "()", 0, 0, -1);
            userFunc.is_user_defined = true;
            userFunc.user_func_address = _assembly_length;   // body starts right after the JMP
            _funcDec_userFunc = userFunc;
            // The function goes into the shared table before its body is parsed, so
            // GetFunctionFromName resolves recursive calls. A later declaration with the same name
            // is rejected by the check above.
            functions.Add(userFunc);
        }

        public override void ExitFUNCDEC([NotNull] valvarioCParser.FUNCDECContext context)
        {
            if (!_in_func_dec) return;   // error path: nothing was opened

            string funcName = context.children[1].GetText();

            // Fallthrough terminator: ensures the body always ends in a RETURNF, also when a jump
            // (an if without else, or an else) lands past a last return
            if (_instructionsGlobal.Count == 0 ||
                _instructionsGlobal[_instructionsGlobal.Count - 1].byte0 != (byte)Instruction.Opcodes.RETURNF ||
                _instructionsGlobal.Skip(_funcDec_jmp_index + 1).Any(i => (i.byte0 == (byte)Instruction.Opcodes.JMP || i.byte0 == (byte)Instruction.Opcodes.JMPCN) && ((i.byte1 << 8) | i.byte2) == _assembly_length))
            {
                AddInstruction(new Instruction((byte)Instruction.Opcodes.RETURNF, "RETURNF [" + funcName + "]"));
            }

            // Patch the skip-over JMP to point past the body
            _instructionsGlobal[_funcDec_jmp_index].InstructionJump(_assembly_length,
                "JMP [func_end " + funcName + "] " + _assembly_length);

            _funcDec_userFunc.user_func_has_return = _funcDec_has_return;
            _funcDec_userFunc.local_slot_count = _localSlotCounter;
            // Release the local-variable slots so they don't shadow globals
            _localVariables.Clear();
            _in_func_dec = false;
        }

        public override void EnterFUNC_PARAM_DECL([NotNull] valvarioCParser.FUNC_PARAM_DECLContext context)
        {
            _varType = 0x00;
        }

        public override void ExitFUNC_PARAM_DECL([NotNull] valvarioCParser.FUNC_PARAM_DECLContext context)
        {
            if (!_in_func_dec) return;   // rejected declaration: no function to add to

            string pname = context.children[1].GetText();

            string errorCheck = AddLocalVariable(pname, _varType);
            if (errorCheck != null) { AddErrorToGrid(errorCheck, context.Start.Line); return; }

            _funcDec_userFunc.user_func_param_count++;
        }

        // Allocate locals before the body is emitted: ALLOC and the parameter stores
        // are added here, before the block statement walks its children, so every
        // body instruction lands after the ALLOC that is patched on exit.
        public override void EnterFuncBlockStatement([NotNull] valvarioCParser.FuncBlockStatementContext context)
        {
            if (!_in_func_dec) return;   // only real function bodies

            // The slot count is not known until the whole body has been walked. This ALLOC is
            // written first and patched in ExitFuncBlockStatement with the final
            // _localSlotCounter.
            Instruction alloc = new Instruction((byte)Instruction.Opcodes.ALLOC, "ALLOC [placeholder " + _funcDec_name + "]");
            AddInstruction(alloc);
            _funcDec_alloc_index = _instructionsGlobal.Count - 1;

            // Pop the CALL stack frame (declared params) into the local slots.
            for (int i = 0; i < _funcDec_userFunc.user_func_param_count; i++)
            {
                List<Instruction> qList = new List<Instruction>();
                EmitST(qList, _localVariables[i], _localVariables[i].name);
                AddInstructionsRange(qList);
            }
        }

        public override void ExitFuncBlockStatement([NotNull] valvarioCParser.FuncBlockStatementContext context)
        {
            if (!_in_func_dec) return;   // only real function bodies

            // By now _localSlotCounter covers parameters and every local declared in the body. For
            // example, two int parameters and one 3-element float array give 1 + 2 + 3*2 = 9,
            // since the counter starts at 1.
            _instructionsGlobal[_funcDec_alloc_index].InstructionConstant((uint)_localSlotCounter,
                "ALLOC " + _localSlotCounter + " [" + _funcDec_name + "]");
        }

        public override void ExitRETURN_WITH_VALUE([NotNull] valvarioCParser.RETURN_WITH_VALUEContext context)
        {
            List<Instruction> qList = new List<Instruction>();

            qList.AddRange(_instructionsExp1[_expression1NestingLevel]);
            RemoveLastExpression1();

            qList.Add(new Instruction((byte)Instruction.Opcodes.RETURNF, "RETURNF [" + _funcDec_name + "]"));

            AddInstructionsRange(qList);
            _funcDec_has_return = true;
        }

        public override void ExitRETURN_VOID([NotNull] valvarioCParser.RETURN_VOIDContext context)
        {
            AddInstruction(new Instruction((byte)Instruction.Opcodes.RETURNF, "RETURNF [" + _funcDec_name + "]"));
        }
    }
}
