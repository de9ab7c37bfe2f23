/*
 * Splits JSON text from a TextReader into tokens that the caller pulls one at a time with
 * NextToken, which reads the next token into gToken. Whitespace is skipped; punctuation is
 * reported as its char code, and literals and numbers as EJsonParserToken values. A string takes
 * three NextToken calls, sequenced by the flags gInString and gStringRead. gCurrentValue is set
 * only for CharSeq and Number tokens and otherwise keeps its earlier text. Malformed input throws
 * ArgumentException.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace DriverDownloader
{
    /// <summary>
    /// Splits JSON text into the tokens JsonReader consumes. Punctuation comes back as its char
    /// code. A string gives three tokens: '"', CharSeq with the unescaped text, and '"'.
    /// </summary>
    public class JsonTokenParser
    {
        public int gToken { get; private set; }

        public string gCurrentValue { get; private set; }

        /// <summary>
        /// Set once the input has no more tokens.
        /// </summary>
        public bool gIsEmpty { get; private set; }

        private TextReader gReader;

        /// <summary>
        /// The opening quote was the last token, so the text of the string comes next.
        /// </summary>
        private bool gInString;

        /// <summary>
        /// The text was the last token, so its closing quote comes next.
        /// </summary>
        private bool gStringRead;

        public JsonTokenParser(TextReader reader)
        {
            gReader = reader;
        }

        public void NextToken()
        {
            // The text is read on the call after the opening quote, and ReadCharSeq also consumes
            // the closing quote.
            if (gInString)
            {
                gInString = false;
                gStringRead = true;
                gCurrentValue = ReadCharSeq();
                gToken = (int)EJsonParserToken.CharSeq;
                return;
            }

            // The closing quote was already consumed by ReadCharSeq, so it is reported without
            // reading anything.
            if (gStringRead)
            {
                gStringRead = false;
                gToken = '"';
                return;
            }

            int c = gReader.Read();
            while (c != -1 && char.IsWhiteSpace((char)c))
            {
                c = gReader.Read();
            }

            // gToken keeps the previous token's value here, so callers must test gIsEmpty rather
            // than gToken.
            if (c == -1)
            {
                gIsEmpty = true;
                return;
            }

            switch (c)
            {
                case '[':
                case ']':
                case '{':
                case '}':
                case ',':
                case ':':
                    gToken = c;
                    return;
                case '"':
                    gInString = true;
                    gToken = c;
                    return;
            }

            // Only true, false and null start with a letter; any other word, such as "nul", throws
            // in ReadWord.
            if (char.IsLetter((char)c))
            {
                ReadWord((char)c);
                return;
            }

            // A lone "-" also gets here, and ReadNumber rejects it because double.TryParse fails.
            if (c == '-' || char.IsDigit((char)c))
            {
                ReadNumber((char)c);
                return;
            }

            throw new ArgumentException($"invalid character {(char)c}");
        }

        /// <summary>
        /// Reads up to the closing quote and leaves it for the next token.
        /// </summary>
        private string ReadCharSeq()
        {
            StringBuilder sb = new StringBuilder();
            while (true)
            {
                // Peek comes before Read, so a missing closing quote is detected before anything
                // is consumed.
                int c = gReader.Peek();
                if (c == -1)
                {
                    throw new ArgumentException("unterminated string");
                }
                if (c == '"')
                {
                    gReader.Read();
                    return sb.ToString();
                }

                gReader.Read();
                if (c != '\\')
                {
                    sb.Append((char)c);
                    continue;
                }

                // At the end of input e is -1, which reaches the default case and throws.
                int e = gReader.Read();
                switch (e)
                {
                    case '"':
                    case '\\':
                    case '/':
                        sb.Append((char)e);
                        break;
                    case 'b':
                        sb.Append('\b');
                        break;
                    case 'f':
                        sb.Append('\f');
                        break;
                    case 'n':
                        sb.Append('\n');
                        break;
                    case 'r':
                        sb.Append('\r');
                        break;
                    case 't':
                        sb.Append('\t');
                        break;
                    case 'u':
                        char[] hex = new char[4];
                        if (gReader.Read(hex, 0, 4) != 4 || !int.TryParse(new string(hex), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int code))
                        {
                            throw new ArgumentException("invalid unicode escape");
                        }
                        sb.Append((char)code);
                        break;
                    default:
                        throw new ArgumentException("invalid escape");
                }
            }
        }

        private void ReadWord(char first)
        {
            StringBuilder sb = new StringBuilder().Append(first);
            // Reading stops at the first non-letter, so in "true," the comma is left for the next
            // token.
            while (gReader.Peek() != -1 && char.IsLetter((char)gReader.Peek()))
            {
                sb.Append((char)gReader.Read());
            }

            switch (sb.ToString())
            {
                case "true":
                    gToken = (int)EJsonParserToken.True;
                    return;
                case "false":
                    gToken = (int)EJsonParserToken.False;
                    return;
                case "null":
                    gToken = (int)EJsonParserToken.Null;
                    return;
            }
            throw new ArgumentException($"invalid token {sb}");
        }

        /// <summary>
        /// gCurrentValue keeps the literal as written, e.g. "-1.5e3"; JsonReader picks its type.
        /// </summary>
        private void ReadNumber(char first)
        {
            StringBuilder sb = new StringBuilder().Append(first);
            // Any run of these characters is collected first, e.g. "1-2" or "1e", and only then
            // validated as a whole by double.TryParse.
            while (gReader.Peek() != -1 && "0123456789+-.eE".IndexOf((char)gReader.Peek()) >= 0)
            {
                sb.Append((char)gReader.Read());
            }

            string number = sb.ToString();
            // The invariant culture keeps '.' as the decimal point whatever the machine's locale
            // is.
            if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            {
                throw new ArgumentException($"invalid number {number}");
            }
            gCurrentValue = number;
            gToken = (int)EJsonParserToken.Number;
        }
    }
}
