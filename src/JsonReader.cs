/*
 * Reads JSON from a string as a stream of tokens, using a table-driven LL(1) parser.
 * JsonTokenParser supplies lexical tokens as the lookahead gInput. gParserTokenStack holds grammar
 * symbols, starting as End under Text, and sgParserTable maps a nonterminal and a lookahead to the
 * symbols that replace it. Each Read pops, expands and matches symbols until one yields a reader
 * token: a bracket, a brace, a string or property name, a number or a literal. That token is
 * exposed through gToken and gData. When the stack is back at End the next Read restarts the
 * grammar, and once input runs out or Close is called, Read returns false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DriverDownloader
{    
    public class JsonReader
    {
        /// <summary>
        /// gToken and gData describe what the last successful Read found. gData holds the text for
        /// strings and property names and the parsed value for numbers and booleans; it is null
        /// otherwise.
        /// </summary>
        public EJsonToken gToken { get; private set; }

        public object gData{ get; private set; }
        
        /// <summary>
        /// Holds grammar symbols as ints because terminal characters such as '[' or ':' and
        /// EJsonParserToken values share one stack. The top is the next symbol to match or expand.
        /// </summary>
        private Stack<Int32> gParserTokenStack = new Stack<Int32>();

        private JsonTokenParser gParser;

        /// <summary>
        /// 当前是否处于解析字符串中
        /// </summary>
        private bool gParserByString;

        /// <summary>
        /// 当前分析已经结束
        /// </summary>
        private bool gParserFinished;

        /// <summary>
        /// 输入的token
        /// </summary>
        private int gInput;
        /// <summary>
        /// gSymbol is the symbol just popped and gInput the lookahead token; when they are equal
        /// the terminal is consumed.
        /// </summary>
        private int gSymbol;

        /// <summary>
        /// 输入
        /// </summary>
        private TextReader gReader;

        /// <summary>
        /// 是否在读取中
        /// </summary>
        private bool gIsReading;

        /// <summary>
        /// 是否输入为空
        /// </summary>
        private bool gIsEmpty;

        /// <summary>
        /// 是否已经读取
        /// </summary>
        private bool gEof;

        /// <summary>
        /// Nothing is read here; the first Read pulls the first token.
        /// </summary>
        public JsonReader(String json)
        {
            gReader = new StringReader(json);
            gParser = new JsonTokenParser(gReader);

            InitParserTokenStack();
        }

        /// <summary>
        /// 初始化token栈
        /// </summary>
        private void InitParserTokenStack()
        {
            // End sits under Text so the parser can tell when one complete top-level value has
            // been read.
            gParserTokenStack.Clear();
            gParserTokenStack.Push((int)EJsonParserToken.End);
            gParserTokenStack.Push((int)EJsonParserToken.Text);
        }
        
        /// <summary>
        /// 初始化Parser表
        /// </summary>
        /// <returns></returns>
        private static IDictionary<int, IDictionary<int, int[]>> InitParserTable()
        {
            // Built once into the static sgParserTable. The outer key is a nonterminal, the inner
            // key a lookahead token, and the array holds the replacing symbols written left to
            // right.
            var table = new Dictionary<int, IDictionary<int, int[]>>();
            InitParserArray(table);
            InitParserArrayPrime(table);
            InitParserObject(table);
            InitParserObjectPrime(table);
            InitParserPair(table);
            InitParserPairRest(table);
            InitParserString(table);
            InitParserText(table);
            InitParserValue(table);
            InitParserValueRest(table);

            return table;
        }

        /// <summary>
        /// 初始化解析Array时候的配置
        /// </summary>
        /// <param name="table"></param>
        private static void InitParserArray(IDictionary<int, IDictionary<int, int[]>> table)
        {
            TableAdd(table, EJsonParserToken.Array, '[', '[', (int) EJsonParserToken.ArrayPrime);
        }
        
        private static void InitParserArrayPrime(IDictionary<int, IDictionary<int, int[]>> table)
        {
            // A non-empty array expands to Value, ValueRest and ']', while a ']' lookahead gives
            // the empty array directly. A ',' or any other token here has no entry and fails the
            // lookup.
            TableAdd(table, EJsonParserToken.ArrayPrime, '"', (int) EJsonParserToken.Value, (int)EJsonParserToken.ValueRest, ']');
            TableAdd(table, EJsonParserToken.ArrayPrime, '[', (int)EJsonParserToken.Value, (int)EJsonParserToken.ValueRest, ']');
            TableAdd(table, EJsonParserToken.ArrayPrime, ']', ']');
            TableAdd(table, EJsonParserToken.ArrayPrime, '{', (int)EJsonParserToken.Value, (int)EJsonParserToken.ValueRest, ']');
            TableAdd(table, EJsonParserToken.ArrayPrime, (int)EJsonParserToken.Number, (int)EJsonParserToken.Value, (int)EJsonParserToken.ValueRest, ']');
            TableAdd(table, EJsonParserToken.ArrayPrime, (int)EJsonParserToken.True, (int)EJsonParserToken.Value, (int)EJsonParserToken.ValueRest, ']');
            TableAdd(table, EJsonParserToken.ArrayPrime, (int)EJsonParserToken.False, (int)EJsonParserToken.Value, (int)EJsonParserToken.ValueRest, ']');
            TableAdd(table, EJsonParserToken.ArrayPrime, (int)EJsonParserToken.Null, (int)EJsonParserToken.Value, (int)EJsonParserToken.ValueRest, ']');
        }

        private static void InitParserObject(IDictionary<int, IDictionary<int, int[]>> table)
        {
            TableAdd(table, EJsonParserToken.Object, '{', '{', (int) EJsonParserToken.ObjectPrime);
        }

        private static void InitParserObjectPrime(IDictionary<int, IDictionary<int, int[]>> table)
        {
            TableAdd(table, EJsonParserToken.ObjectPrime, '"', (int) EJsonParserToken.Pair, (int) EJsonParserToken.PairRest, '}');
            TableAdd(table, EJsonParserToken.ObjectPrime, '}' , '}');
        }
        
        private static void InitParserPair(IDictionary<int, IDictionary<int, int[]>> table)
        {
            // A pair is a String, the ':' terminal and a Value. ObjectPrime and PairRest both push
            // Pair, and popping Pair is where the coming string gets marked as a property name.
            TableAdd(table, EJsonParserToken.Pair, '"', (int) EJsonParserToken.String, ':', (int) EJsonParserToken.Value);
        }

        private static void InitParserPairRest(IDictionary<int, IDictionary<int, int[]>> table)
        {
            TableAdd(table, EJsonParserToken.PairRest, ',', ',', (int) EJsonParserToken.Pair, (int) EJsonParserToken.PairRest);
            // Epsilon means the nonterminal vanishes without pushing anything, which leaves the
            // '}' already on the stack to match the lookahead.
            TableAdd(table, EJsonParserToken.PairRest, '}', (int) EJsonParserToken.Epsilon);
        }

        private static void InitParserString(IDictionary<int, IDictionary<int, int[]>> table)
        {
            TableAdd(table, EJsonParserToken.String, '"', '"', (int) EJsonParserToken.CharSeq, '"');
        }

        private static void InitParserText(IDictionary<int, IDictionary<int, int[]>> table)
        {
            // Only '[' or '{' can begin a top-level value, so a bare string or number at the top
            // fails the table lookup.
            TableAdd(table, EJsonParserToken.Text, '[', (int) EJsonParserToken.Array);
            TableAdd(table, EJsonParserToken.Text, '{', (int) EJsonParserToken.Object);
        }
        
        private static void InitParserValue(IDictionary<int, IDictionary<int, int[]>> table)
        {
            TableAdd(table, EJsonParserToken.Value, '"', (int) EJsonParserToken.String);
            TableAdd(table, EJsonParserToken.Value, '[', (int) EJsonParserToken.Array);
            TableAdd(table, EJsonParserToken.Value, '{', (int) EJsonParserToken.Object);
            TableAdd(table, EJsonParserToken.Value, (int) EJsonParserToken.Number, (int) EJsonParserToken.Number);
            TableAdd(table, EJsonParserToken.Value, (int) EJsonParserToken.True , (int) EJsonParserToken.True);
            TableAdd(table, EJsonParserToken.Value, (int) EJsonParserToken.False, (int) EJsonParserToken.False);
            TableAdd(table, EJsonParserToken.Value, (int) EJsonParserToken.Null, (int) EJsonParserToken.Null);
        }
        
        private static void InitParserValueRest(IDictionary<int, IDictionary<int, int[]>> table)
        {
            TableAdd(table, EJsonParserToken.ValueRest, ',', ',', (int) EJsonParserToken.Value, (int) EJsonParserToken.ValueRest);
            TableAdd(table, EJsonParserToken.ValueRest, ']', (int) EJsonParserToken.Epsilon);
        }
        
        /// <summary>
        /// 添加分析条件
        /// </summary>
        /// <param name="table"></param>
        /// <param name="token"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        private static void TableAdd(IDictionary<int, IDictionary<int, int[]>> table, EJsonParserToken token, int key, params int[] value)
        {
            if (!table.ContainsKey((Int32)token))
            {
                table[(int) token] = new Dictionary<Int32, Int32[]>();
            }
            // A later entry for the same nonterminal and lookahead replaces the earlier one.
            table[(int)token][key] = value;
        }

        /// <summary>
        /// 结束
        /// </summary>
        public void Close()
        {
            // A second call finds gIsEmpty set and does nothing.
            if (gIsEmpty)
            {
                return;
            }

            // The input has ended, so every later Read returns false.
            gIsEmpty = true;
            gEof = true;
            gReader?.Close();
            gReader = null;
        }

        /// <summary>
        /// 读取
        /// </summary>
        /// <returns></returns>
        public bool Read()
        {
            if (gIsEmpty)
            {
                return false;
            }
            
            //读取结束后，清空堆栈
            if (gEof)
            {
                // After a complete top-level value the stack is reset to End and Text. A following
                // value in the same string is then parsed from the start, with its first token
                // already held in gInput.
                gEof = false;
                InitParserTokenStack();
            }

            // gToken must be None here, because the quote case in ProcessSymbol only labels a
            // string as String when no token such as PropertyName is set yet.
            gParserByString = false;
            gParserFinished = false;
            gToken = EJsonToken.None;
            gData = null;

            // Only the first call primes the lookahead; later calls continue from the token left
            // in gInput by the previous call.
            if (!gIsReading)
            {
                gIsReading = true;
                
                //没有获取输入，直接结束
                if (!ReadInput())
                {
                    return false;
                }
            }

            return DoRead();
        }
        
        /// <summary>
        /// 执行
        /// </summary>
        private bool DoRead()
        {
            // Each pass pops one symbol: a matched terminal consumes the input, a nonterminal is
            // replaced by its table entry, and the loop stops once a symbol has produced a reader
            // token. Because the check sits at the top, the token behind the result is consumed,
            // and the next one read, before returning.
            while (true)
            {
                //执行完毕停下
                if (gParserFinished)
                {
                    // Reaching End here means the top-level value is complete, so the next Read
                    // resets the stack.
                    if (gParserTokenStack.Peek() == (int)EJsonParserToken.End)
                    {
                        gEof = true;
                    }

                    return true;
                }
                
                ProcessSymbol();
                
                //symbol和token相等，直接获取下一个token
                if (gSymbol == gInput)
                {
                    // Running out of input right after a match is accepted only when End is on
                    // top. There the final ']' or '}' has set gParserFinished, so true is
                    // returned. Input like "[1" leaves ValueRest on the stack and throws.
                    if (ReadInput())
                    {
                        continue;
                    }

                    if (gParserTokenStack.Peek() == (int)EJsonParserToken.End)
                    {
                        return gParserFinished;
                    }
                    
                    throw new ArgumentException("invalid json");
                }
                
                int[] actions;
                try
                {
                    // A missing row or column throws KeyNotFoundException, which is rethrown as an
                    // ArgumentException naming the lookahead.
                    actions = sgParserTable[gSymbol][gInput];
                }
                catch
                {
                    throw new ArgumentException($"invalid token {(EJsonParserToken)gInput}");
                }
                
                // Actions are pushed last to first, so the first one ends up on top. For Pair on
                // '"', Value, ':' and String are pushed, and String is expanded next.
                if (actions[0] != (int)EJsonParserToken.Epsilon)
                {
                    for (int i = actions.Length - 1; i >= 0; i--)
                    {
                        gParserTokenStack.Push(actions[i]);
                    }
                }
            }
        }

        /// <summary>
        /// 获取下个token
        /// </summary>
        /// <returns></returns>
        private bool ReadInput()
        {
            if (gIsEmpty)
            {
                return false;
            }

            // When the tokenizer reports empty input the reader closes itself, so every later Read
            // returns false.
            gParser.NextToken();
            
            //读取字符串到最后返回null，结束
            if (gParser.gIsEmpty)
            {
                Close();
                return false;
            }

            gInput = gParser.gToken;
            return true;
        }
        
        /// <summary>
        /// 处理当前解析的字符
        /// </summary>
        private void ProcessSymbol()
        {
            gSymbol = gParserTokenStack.Pop();
            switch (gSymbol)
            {
                case '[':
                    gToken = EJsonToken.ArrayStart;
                    gParserFinished = true;
                    break;
                case ']':
                    gToken = EJsonToken.ArrayEnd;
                    gParserFinished = true;
                    break;
                case '{':
                    gToken = EJsonToken.ObjectStart;
                    gParserFinished = true;
                    break;
                case '}':
                    gToken = EJsonToken.ObjectEnd;
                    gParserFinished = true;
                    break;
                // Quotes toggle gParserByString. The opening quote sets String unless a
                // PropertyName is already set, and the closing quote finishes the read with the
                // text that CharSeq stored in gData.
                case '"':
                    if (gParserByString)//如果在解析字符串，那么解析完毕
                    {
                        gParserFinished = true;
                    }
                    else if (gToken == EJsonToken.None)
                    {
                        gToken = EJsonToken.String;
                    }

                    gParserByString = !gParserByString;
                    break;
                default:
                    ProcessSymbolWithToken();
                    break;
            }
        }

        private void ProcessSymbolWithToken()
        {
            // Symbols that are not defined EJsonParserToken values are ignored. Defined ones
            // outside the cases below, such as Value or Text, produce nothing.
            if (!Enum.IsDefined(typeof(EJsonParserToken), gSymbol))
            {
                return;
            }

            var parserToken = (EJsonParserToken)gSymbol;
            switch (parserToken)
            {
                case EJsonParserToken.Number:
                    ProcessNumber(gParser.gCurrentValue);
                    gParserFinished = true;
                    break;
                case EJsonParserToken.True:
                    gToken = EJsonToken.Boolean;
                    gData = true;
                    gParserFinished = true;
                    break;
                case EJsonParserToken.False:
                    gToken = EJsonToken.Boolean;
                    gData = false;
                    gParserFinished = true;
                    break;
                case EJsonParserToken.Null:
                    gToken = EJsonToken.Null;
                    gParserFinished = true;
                    break;
                case EJsonParserToken.CharSeq:
                    gData = gParser.gCurrentValue;
                    break;
                // Popping Pair labels the read as PropertyName before the key string is parsed, so
                // the read returns at the key's closing quote with the name in gData.
                case EJsonParserToken.Pair:
                    gToken = EJsonToken.PropertyName;
                    break;
            }
        }

        /// <summary>
        /// 处理数字
        /// </summary>
        /// <param name="number"></param>
        private void ProcessNumber(string number)
        {
            // A '.' or exponent means Double. For example, "1.5" gives 1.5 and "2e3" gives 2000.
            if (number.IndexOf('.') >= 0 || number.IndexOf('e') >= 0 || number.IndexOf('E') >= 0)
            {
                // A value with '.' or an exponent that does not parse as Double falls through to
                // the integer attempts below.
                if (Double.TryParse(number, NumberStyles.Any, CultureInfo.InvariantCulture, out var double_value))
                {
                    gToken = EJsonToken.Double;
                    gData = double_value;
                    return;
                }
            }

            // Int is tried before Long. "3000000000" exceeds 2147483647 and becomes Long. Anything
            // beyond the range of long becomes Double; the tokenizer has checked that it is a number.
            if (Int32.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out var int_value))
            {
                gToken = EJsonToken.Int;
                gData = int_value;
                return;
            }
            
            if (Int64.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out var long_value))
            {
                gToken = EJsonToken.Long;
                gData = long_value;
                return;
            }
            
            gToken = EJsonToken.Double;
            gData = Double.Parse(number, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parser表
        /// </summary>
        private static IDictionary<int, IDictionary<int, int[]>> sgParserTable = InitParserTable();
    }
}
